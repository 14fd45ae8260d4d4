namespace ArticleView {
   using System.Windows.Controls;
   using System.Windows.Documents;

   /// <summary>
   /// One image of the article in the current document: the Figure that holds it, and the Image
   /// whose bitmap UpdateImage swaps. Both stay null while the image is not placed.
   /// </summary>
   internal class ImageElements {
      public Figure elfigx;
      public Image elimg;
   }
}
