namespace AVPrintHelper {
   using System;

   /// <summary>
   /// Print helper that ArticleViewWindowControl keeps a field for; printing goes through the
   /// reader's own Print, so nothing calls into it.
   /// </summary>
   internal class XpsPrintHelper {
   }

   /// <summary>
   /// Carries the state of an asynchronous print to ArticleViewWindowControl.AsyncPrintEvent.
   /// </summary>
   internal class AsyncPrintEventArgs : EventArgs {
   }
}
