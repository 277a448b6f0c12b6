using System;
using System.Linq;

namespace SylaTra
{
    class EmailUtil
    {
        internal static string Raw(string from)
        {
            return Strip(from);
        }

        internal static string Strip(string addressy)
        {
            if (addressy == null || addressy.IndexOf("<") < 0)
                return addressy;

            var ix = addressy.IndexOf('<');
            var ix2 = addressy.IndexOf('>');
            // Returns the text between the first '<' and the first '>'. If '>' comes first, the
            // input is returned unchanged.
            if (ix2 > ix)
                return addressy.Substring(ix + 1, ix2 - ix - 1);
            return addressy;
        }

        internal static string ParseOut(string str, string sep)
        {
            int ix = str.IndexOf(sep);
            if (ix < 0)
                return str;
            if (sep == "<")
                sep = ">";
            // The closing marker is searched for after the opening one, so with a quote the text
            // between the first two quotes is returned.
            int ix1 = str.IndexOf(sep, ix + 1);
            if (ix1 < 0)
                return str;
            return str.Substring(ix + 1, ix1 - ix - 1);
        }




        internal static object FixEmail(string text)
        {
            var str = ParseOut(text, "\"");
            var email = ParseOut(text, "<");

            var lastIx = email.LastIndexOf('.');


            if (email.IndexOf('@') >= 0 && lastIx > email.IndexOf('@'))
                return email;
            if (email.IndexOf('@') > 0 && email.LastIndexOf('.') <= email.IndexOf('@'))
                return null;

            AddressBookTable abt = new AddressBookTable();

            return abt.GetEmail(str);
        }

        internal static bool ValidTo(PkeeMail pkee)
        {
            if (!String.IsNullOrEmpty(pkee.to))
                return true;
            if (!String.IsNullOrEmpty(pkee.cc))
                return true;
            if (!String.IsNullOrEmpty(pkee.bcc))
                return true;
            return false;
        }
    }

}
