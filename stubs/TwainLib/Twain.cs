// Stand-in for TwainLib: TWAIN's data source manager and one scanner, a device that cannot be had
// here. Acquire shows the source's small window; its first message after that reports a transfer
// ready; the transfer hands two blank white pages as packed DIBs (BITMAPINFOHEADER, then 24-bit
// pixels) in memory from Marshal.AllocHGlobal.
using System;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TwainLib
{
    public enum TwainCommand
    {
        Not = -1,
        TransferReady = 1,
        CloseRequest = 2,
        CloseOk = 3
    }

    public class Twain
    {
        private const int iPageWidth = 85, iPageHeight = 110, iPages = 2;
        private Form source;

        // The stand-in source's window needs no parent window.
        public void Init(IntPtr hwndp)
        {
        }

        // There is one source, so there is nothing to choose.
        public void Select()
        {
        }

        public bool Acquire()
        {
            source = new Form();
            source.Text = "TWAIN source (stand-in)";
            source.ClientSize = new Size(160, 40);
            source.ShowInTaskbar = false;
            source.Show();
            return true;
        }

        public TwainCommand PassMessage(ref Message msg)
        {
            if (source != null && !source.IsDisposed && msg.HWnd == source.Handle)
                return TwainCommand.TransferReady;
            return TwainCommand.Not;
        }

        public ArrayList TransferPictures()
        {
            int iStride = ((iPageWidth * 24 + 31) & ~31) >> 3;
            byte[] dib = new byte[40 + iStride * iPageHeight];
            int[] header = { 40, iPageWidth, iPageHeight, 1 | (24 << 16), 0, iStride * iPageHeight, 3937, 3937, 0, 0 };
            Buffer.BlockCopy(header, 0, dib, 0, 40);
            for (int i = 40; i < dib.Length; i++)
                dib[i] = 0xFF;

            ArrayList pics = new ArrayList();
            for (int k = 0; k < iPages; k++)
            {
                IntPtr hDib = Marshal.AllocHGlobal(dib.Length);
                Marshal.Copy(dib, 0, hDib, dib.Length);
                pics.Add(hDib);
            }
            return pics;
        }

        public void CloseSrc()
        {
            if (source != null)
                source.Close();
            source = null;
        }
    }
}
