/*
 * Drives a TWAIN scan from an invisible form and writes the acquired pages as TIFF files into an
 * emptied LorlevoScan folder. A constructor prepares the folder. RunTwain opens the TWAIN session,
 * registers the form as a message filter and pumps messages until bClose is set. PreFilterMessage
 * hands each message to the TWAIN wrapper. On a ready transfer it turns each DIB handle into a
 * Bitmap through GetPixelInfo and bitmapFromDIB, then saves the pages as one multi-page TIFF or
 * one file per page. The parameterless constructor reads its settings from the command line and
 * starts RunTwain itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using TwainLib;
namespace SybeVik
{
	/// <summary>
	/// While registered as a message filter, it sees window messages before normal dispatch, so
	/// TWAIN source messages can reach the wrapper.
	/// </summary>
	public class frmMain : System.Windows.Forms.Form, System.Windows.Forms.IMessageFilter
	{
        /// <summary>
        /// RunTwain sets this before it registers the filter, and PreFilterMessage relies on that
        /// order.
        /// </summary>
        private TwainLib.Twain tw = null;
		private System.ComponentModel.Container components;

        /// <summary>
        /// Mirrors the header at the start of a packed DIB, so Marshal.PtrToStructure can read it
        /// from locked memory in GetPixelInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        internal class BITMAPINFOHEADER
        {
            public Int32 biSize;
            public Int32 biWidth;
            public Int32 biHeight;
            public Int16 biPlanes;
            public Int16 biBitCount;
            public Int32 biCompression;
            public Int32 biSizeImage;
            public Int32 biXPelsPerMeter;
            public Int32 biYPelsPerMeter;
            public Int32 biClrUsed;
            public Int32 biClrImportant;

        }

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GlobalLock(IntPtr handle);
        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GlobalFree(IntPtr handle);
        [DllImport("gdiplus.dll", ExactSpelling = true)]
        internal static extern int GdipCreateBitmapFromGdiDib(IntPtr bminfo, IntPtr pixdat, ref IntPtr image);

        /// <summary>
        /// GetPixelInfo overwrites both for every page, so they hold the values of the last page
        /// converted.
        /// </summary>
        BITMAPINFOHEADER bmi = null;
        Rectangle bmprect = new Rectangle(0, 0, 0, 0);

        ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();

        string mFilePath = "";
        bool mMultipleMode = false;
        bool mSelectScanner = false;

        /// <summary>
        /// Prepares an empty LorlevoScan folder under sPath but does not scan; the caller must call
        /// RunTwain. An existing LorlevoScan folder is deleted with everything in it, so files from
        /// earlier scans are lost.
        /// </summary>
        public frmMain(string sPath, bool bMultiple)
        {
            mMultipleMode = bMultiple;
            mFilePath = sPath;
            // The page's scanner object has no "-s", and lets the user choose the scanner each time.
            mSelectScanner = true;

            if (mFilePath == "")
            {
                throw new ApplicationException("Destionation path doesn't defined!");
            }

            if (!Directory.Exists(mFilePath))
            {
                throw new ApplicationException("Destionation path doesn't exist");
            }

            // The trailing separator makes the folder a child of the path, e.g. "C:\Temp" becomes
            // "C:\Temp\LorlevoScan\".
            if (!mFilePath.EndsWith(@"\")) { mFilePath += @"\"; }

            try
            {
                // An existing LorlevoScan folder is deleted recursively and then recreated. Any
                // failure here surfaces as the write-permission exception, with the cause kept as
                // the inner exception.
                mFilePath += "LorlevoScan";
                if (Directory.Exists(mFilePath))
                {
                    Directory.Delete(mFilePath, true);
                }
                Directory.CreateDirectory(mFilePath);
                // The trailing separator lets page names be appended directly, as mFilePath +
                // ticks + ".tif".
                mFilePath += @"\";
            }
            catch (Exception ex)
            {
                throw new ApplicationException("There is no write permissions for the destionation path!", ex);
            }

            InitializeComponent();
        }


        /// <summary>
        /// Command-line entry point. It prepares the folder like the other constructor and then
        /// scans at once, so construction returns only after the scan ends.
        /// </summary>
        public frmMain()
		{
		    string[] cmdLine = Environment.GetCommandLineArgs();
            string envpath = Environment.GetEnvironmentVariable("TMP");

            // Index 0 is the program itself, and flags are matched without regard to case. For
            // example "-m -path C:\Temp" turns on multiple mode and sets the path to "C:\Temp".
            for (int i = 1; i < cmdLine.Length; i++)
            {
                switch (cmdLine[i].ToLower())
                {
                    case "-m": //multiple mode
                        mMultipleMode = true;
                        break;

                    case "-s": //select scanner
                        mSelectScanner = true;
                        break;

                    case "-path": //destination directory
                        {
                            // A "-path" given as the last argument has no value. It is skipped and
                            // leaves mFilePath empty, so the check below throws.
                            if (i!= cmdLine.Length - 1)
                            {
                               i++;
                               mFilePath = cmdLine[i];
                            }
                        }
                        break;

                    default:
                        break;
                }
            }

            if (mFilePath == "")
            {
                throw new ApplicationException("Destionation path doesn't defined!");
            }

            if (!Directory.Exists(mFilePath))
            {
                throw new ApplicationException("Destionation path doesn't exist");
            }

            if (!mFilePath.EndsWith(@"\")) { mFilePath += @"\"; }

            try
            {
                mFilePath += "LorlevoScan";
                if (Directory.Exists(mFilePath))
                {
                    Directory.Delete(mFilePath,true);
                }
                Directory.CreateDirectory(mFilePath);
                mFilePath += @"\";
            }
            catch (Exception ex)
            {
                throw new ApplicationException("There is no write permissions for the destionation path!", ex);
            }
            InitializeComponent();

            RunTwain();
		}

        /// <summary>
        /// Creates a Bitmap from the specified DIB.
        /// </summary>
        private Bitmap bitmapFromDIB(IntPtr dibhand)
        {
            // Locks the DIB handle returned by the transfer to get a pointer to its header.
            IntPtr pdib = GlobalLock(dibhand);
            IntPtr bmpptr = GetPixelInfo(pdib);
            IntPtr gpdib = IntPtr.Zero;
            // Status 0 means GDI+ built a native image from the header and pixel pointers, and
            // gpdib then holds it.
            int status = GdipCreateBitmapFromGdiDib(pdib, bmpptr, ref gpdib);
            if (status == 0 && gpdib != IntPtr.Zero)
            {
                // Bitmap has no public way to wrap a native GDI+ image, so its non-public static
                // FromGDIplus is looked up by reflection.
                System.Reflection.MethodInfo m = typeof(Bitmap).GetMethod("FromGDIplus",
                                                                          System.Reflection.BindingFlags.NonPublic |
                                                                          System.Reflection.BindingFlags.Static);
                if (m != null)
                {
                    Bitmap realBitmap;
                    // The wrapper is drawn into a new Bitmap and then disposed before the DIB
                    // memory is freed.
                    using (Bitmap gdiBitmap = (Bitmap)m.Invoke(null, new object[] { gpdib }))
                        realBitmap = new Bitmap(gdiBitmap);
                    GlobalFree(dibhand);
                    dibhand = IntPtr.Zero;
                    return realBitmap;
                }
            }
            // Returns null when GDI+ fails or FromGDIplus cannot be found; the DIB is freed all the same.
            GlobalFree(dibhand);
            return null;
        }

        bool System.Windows.Forms.IMessageFilter.PreFilterMessage(ref System.Windows.Forms.Message m)
        {
            // The wrapper decides whether the message belongs to the TWAIN source. A result of Not
            // returns false, so the message is dispatched normally.
            TwainLib.TwainCommand cmd = tw.PassMessage(ref m);

            if (cmd == TwainCommand.Not) return false;

            // If an earlier command already ended the scan, the form is closed before this one is
            // handled.
            if (bClose) Close();


            switch (cmd)
            {
                case TwainCommand.CloseRequest:
                    EndingScan();
                    tw.CloseSrc();
                    // Setting bClose ends the wait loop in RunTwain.
                    bClose = true;
                    break;

                case TwainCommand.CloseOk:
                    EndingScan();
                    tw.CloseSrc();
                    bClose = true;
                    break;

                // The pictures are fetched before the source is closed. Each element is a DIB
                // handle stored as an IntPtr.
                case TwainCommand.TransferReady:
                    try
                    {

                        string filename;

                        ArrayList pics = tw.TransferPictures();
                        EndingScan();
                        tw.CloseSrc();

                        // In multiple mode this one name holds every page.
                        filename = mFilePath + DateTime.Now.Ticks.ToString() + ".tif";
                        ImageCodecInfo icinfo = null;
                        // The last encoder with MIME type image/tiff is kept for the multi-page
                        // Save. If none exists, icinfo stays null.
                        foreach (ImageCodecInfo icTmp in ImageCodecInfo.GetImageEncoders())
                            if (icTmp.MimeType == "image/tiff") icinfo = icTmp;

                        Bitmap bmp = null;
                        Bitmap finalImage = null;
                        Bitmap otherImage = null;
                        
                        bool isFirstPage = true;
                        System.Drawing.Imaging.Encoder enc = System.Drawing.Imaging.Encoder.SaveFlag;
                        for (int k = 0; k < pics.Count; k++)
                        {
                            var eps = new EncoderParameters(1);


                            // Page 0 creates the file with MultiFrame, and each later page is
                            // appended with FrameDimensionPage. After the last page, Flush closes
                            // the file. With three pages: k=0 saves, k=1 and k=2 add, and k=2 also
                            // flushes. With one page, k=0 both saves and flushes.
                            if (mMultipleMode)
                            {
                                if (k == 0)
                                {
                                    finalImage = bitmapFromDIB((IntPtr) pics[k]);        //ilk resim alindi
                                    eps.Param[0] = new EncoderParameter(enc, (long) EncoderValue.MultiFrame);
                                    finalImage.Save(filename, icinfo, eps); //ilk resim kaydedildi
                                }
                                else
                                {
                                    otherImage = bitmapFromDIB((IntPtr)pics[k]);    //ikinci resimV.V. resim alindi
                                    eps.Param[0] = new EncoderParameter(enc, (long) EncoderValue.FrameDimensionPage);

                                    finalImage.SaveAdd(otherImage, eps);            //ikinci resim eklendi
                                    otherImage.Dispose();
                                }

                                if (k == pics.Count - 1)
                                {
                                    eps.Param[0] = new EncoderParameter(enc, (long) EncoderValue.Flush);
                                    finalImage.SaveAdd(eps);
                                    finalImage.Dispose();
                                }

                            }
                            else
                            {
                                // Every page gets its own ticks-based name and so becomes a
                                // separate file.
                                filename = mFilePath + DateTime.Now.Ticks.ToString() + ".tif";
                                bmp = bitmapFromDIB((IntPtr)pics[k]);
                                bmp.Save(filename, ImageFormat.Tiff);
                                bmp.Dispose();
                            }
        }

                    }
                    catch (Exception ex)
                    {
                        // Errors are shown in a message box and not rethrown. The finally block
                        // ends RunTwain's wait loop either way.
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        bClose = true;
                    }
                    break;

                default:
                    break;
            }

            return true;
        }

		/// <summary>
		/// Removing the filter stops further messages from reaching the TWAIN wrapper.
		/// </summary>
		private void EndingScan()
		{
			//Remove message loop
			System.Windows.Forms.Application.RemoveMessageFilter(this);

			//Show display
			Activate();
		}

        /// <summary>
        /// Returns the address of the pixel bits, which follow the header and color table in a
        /// packed DIB.
        /// </summary>
        protected IntPtr GetPixelInfo(IntPtr bmpptr)
        {
            bmi = new BITMAPINFOHEADER();
            Marshal.PtrToStructure(bmpptr, bmi);

            bmprect.X = bmprect.Y = 0;
            bmprect.Width = bmi.biWidth;
            bmprect.Height = bmi.biHeight;

            // When the header gives a size of 0, it is computed from rows padded to 32 bits. Width
            // 100 at 24 bits gives (2400+31)&~31 = 2400 bits, which is 300 bytes per row.
            if (bmi.biSizeImage == 0)
                bmi.biSizeImage = ((((bmi.biWidth * bmi.biBitCount) + 31) & ~31) >> 3) * bmi.biHeight;

            // With no explicit color count, depths of 8 bits or fewer have a full table. At 8 bits
            // that is 256 entries of 4 bytes, so with a 40-byte header the pixels start 1064 bytes
            // in.
            int p = bmi.biClrUsed;
            if ((p == 0) && (bmi.biBitCount <= 8))
                p = 1 << bmi.biBitCount;
            p = (p * 4) + bmi.biSize + (int)bmpptr;

            return (IntPtr)p;
        }


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmMain));
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(224, 72);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(80, 32);
            this.button1.TabIndex = 0;
            this.button1.Text = "button1";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // frmMain
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(8, 8);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmMain";
            this.Opacity = 0;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Lorlevo TWAIN Controller";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.ResumeLayout(false);
		}
        #endregion
        private System.Windows.Forms.Button button1;

        /// <summary>
        /// Finds the first cached encoder whose extension list contains the upper-cased extension.
        /// For example "scan.tif" gives "*.TIF". Returns false with Guid.Empty when nothing
        /// matches.
        /// </summary>
        private bool GetCodecClsid(string filename, out Guid clsid)
        {
            clsid = Guid.Empty;
            string ext = Path.GetExtension(filename);
            if (ext == null) return false;

            ext = "*" + ext.ToUpper();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FilenameExtension.IndexOf(ext) >= 0)
                {
                    clsid = codec.Clsid;
                    return true;
                }
            }

            return false;
        }

        private void frmMain_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Shared by RunTwain's wait loop and PreFilterMessage. Setting it to true ends the loop.
        /// </summary>
        bool bClose = false;
        /// <summary>
        /// Blocks the caller, pumping messages until the filter sets bClose. The filter is added
        /// before Acquire so that the source's messages are routed to it. If Acquire fails, the
        /// filter is removed and the loop is skipped.
        /// </summary>
        public void RunTwain()
        {
            tw = new TwainLib.Twain();
            // The form's window handle is given to the TWAIN session, which is why the form is
            // created even though it is invisible.
            tw.Init(this.Handle);
            // Shows the source selection dialog before acquiring.
            if (mSelectScanner) tw.Select();

            Application.AddMessageFilter(this);
            // If Acquire returns false, no scan has started, so the loop is skipped.
            bClose = !tw.Acquire();
            if (bClose) EndingScan();
            while (!bClose)
            {
                // DoEvents pumps messages so the filter can run. The caller stays blocked here
                // until bClose is set.
                Application.DoEvents();
            }

            
        }

        private void button1_Click(object sender, EventArgs e)
        {

        }

    }
}
