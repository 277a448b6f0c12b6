/*
 * Extracts bare addresses from display forms such as Name <addr> and checks whether a mail has any
 * recipient.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Net.Http;
using HtmlAgilityPack;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Linq;

namespace SylaTra {
  class EmailUtil {
    internal static string Raw(string from) {
      return Strip(from);
    }


    internal static string Strip(string addressy) {
      if ((addressy == null) || (addressy.IndexOf("<") < 0)) {
        return addressy;
      }

      int posLt = addressy.IndexOf('<');
      int posGt = addressy.IndexOf('>');
      if (posGt > posLt) {
        return addressy.Substring(posLt + 1, posGt - posLt - 1);
      }
      return addressy;
    }


    internal static string ParseOut(string str, string sep) {
      var pos = str.IndexOf(sep);
      if (pos < 0) {
        return str;
      }
      // '<' is closed by '>', while any other separator, such as a quote, is closed by itself.
      if (sep == "<") {
        sep = ">";
      }
      var end = str.IndexOf(sep, pos + 1);
      if (end < 0) {
        return str;
      }
      return str.Substring(pos + 1, end - pos - 1);
    }


    internal static object FixEmail(string text) {
      var header = ParseOut(text, "\"");
      var address = ParseOut(text, "<");

      // A dot after the @ is accepted as an address. An @ past position 0 with no later dot gives
      // null. Anything else falls back to an address book lookup of the quoted name.
      if (address.IndexOf('@') >= 0 && address.LastIndexOf('.') > address.IndexOf('@')) {
        return address;
      }
      if (address.IndexOf('@') > 0 && address.LastIndexOf('.') <= address.IndexOf('@')) {
        return null;
      }

      var table = new AddressBookTable();
      return table.GetEmail(header);
    }

    internal static bool ValidTo(PkeeMail pkee) {
      if (!string.IsNullOrEmpty(pkee.to)) {
        return true;
      }
      if (!string.IsNullOrEmpty(pkee.cc)) {
        return true;
      }
      if (!string.IsNullOrEmpty(pkee.bcc)) {
        return true;
      }
      return false;
    }
  }
}
