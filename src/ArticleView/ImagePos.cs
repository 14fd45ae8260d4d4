namespace ArticleView {
   /// <summary>
   /// Where InsertImages places one image of the article; PreInit fills one per image rectangle,
   /// in native memory.
   /// </summary>
   internal struct ImagePos {
      /// <summary>
      /// Text offset, as ParseTextWithTag counts it, of the end of the image's paragraph; -1 once
      /// the image is placed.
      /// </summary>
      public int pos;
      public int distance;
      public int flChangeRef;
      /// <summary>
      /// Non-zero: the image goes to the start of the first paragraph.
      /// </summary>
      public int flChangeParPush;
      /// <summary>
      /// Non-zero: the image goes to the top of the paragraph that pos falls in.
      /// </summary>
      public int flChangeTopPar;
   }
}
