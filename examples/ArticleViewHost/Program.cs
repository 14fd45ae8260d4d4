// A host for ArticleViewAXObj: docks it in a form, fills one article through
// IComCallerOAVInterface and writes each OnZoomArticle event to the console.
// Usage: ArticleViewHost.exe <image file>
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using ArticleViewAX;

static class Program {
   [DllImport("ole32.dll")]
   static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool fDeleteOnRelease, out IStream ppstm);

   [STAThread]
   static void Main(string[] args) {
      Form form = new Form();
      form.Text = "ArticleView host";
      form.Size = new System.Drawing.Size(1000, 700);

      ArticleViewAXObj av = new ArticleViewAXObj();
      av.Dock = DockStyle.Fill;
      form.Controls.Add(av);
      av.OnZoomArticle += (artID, issueID, iPage, iArticle, zoom) =>
         Console.WriteLine("OnZoomArticle: page " + iPage + ", article " + iArticle + ", zoom " + zoom);
      av.PreInitAV();

      IComCallerOAVInterface oav = av;
      oav.NPage = 1;
      oav.NArticle = 3;
      oav.TitleMagazine = "The Weekly Review";
      oav.Title = "A River Returns";
      oav.SetTitleRect(20, 20, 640, 60);
      oav.Subtitle = "How a town brought its river back to life";
      oav.Byline = "By Anna Berg";
      oav.ArtText = "<P>For forty years the river ran under concrete. Last spring the town opened it again."
         + "<P>The work took three summers. <SPAN style=\"background-color:#FFCC00\">Fish came back within a month</SPAN>, long before anyone had expected them."
         + "<P>Now the banks are a park, and the old car park is a meadow.";
      oav.SetPageNames(new string[] { "Cover", "News", "Features" });
      oav.SetLink(0, 2, 0, 7);

      // The image's bytes, read from the file named on the command line, go in as a COM stream.
      byte[] bytes = File.ReadAllBytes(args[0]);
      IStream strm;
      Marshal.ThrowExceptionForHR(CreateStreamOnHGlobal(IntPtr.Zero, true, out strm));
      strm.Write(bytes, bytes.Length, IntPtr.Zero);

      // Rectangles are x, y, width, height in the host's pixels: the image above the second
      // paragraph, in the second column.
      oav.SetRectangles(new int[] { 340, 100, 300, 200 },
         new IStream[] { strm },
         new string[] { "Photo: Lars Holm" },
         new string[] { "The river at the old car park" },
         new int[] { 20, 100, 300, 400, 340, 320, 300, 180, 660, 100, 300, 300 });
      oav.ShowAV();

      Application.Run(form);
   }
}
