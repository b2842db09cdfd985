 
 /*
  * Holds one static helper that returns its integer argument unchanged.
  */
 namespace BimLabInstall{
     internal class Module1
     {
         public static int dw(int d)
         {
             return d;
         }
     }
 }
