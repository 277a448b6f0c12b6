using static System.Net.Mime.MediaTypeNames;
using System.Runtime.ConstrainedExecution;
using System.Windows.Controls;
using System.Security.Policy;

namespace SylaTra {
  /// <summary> Some constants that pretty much never change </summary>
  static class SomeConstants {
    internal static string ClientName = "MyEzInbox";
    internal static string consumers = "consumers";
    internal static string OutlookCallback = "http://localhost:64722";
  }
}
