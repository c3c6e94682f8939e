/*
 * Rounds decimal prices to a fixed number of decimals by formatting them as text and parsing that
 * text back.
 */
using System;

namespace IxneRo.Helpers
{
    public static class CalculsHelper
    {
        public static string
            FormatagePrix = "0.000";

        public static string FormatagePrix6Decimales = "0.000000";

        public static string FormatagePrixAvecSymbole =  "# ##0.000 €";

        public static decimal ArrondiVELTAVIK(this decimal prix)
        {
            // Formats with FormatagePrix and parses back in the current culture, so 12.34567 gives
            // "12.346", then 12.346; reassigning the public FormatagePrix field changes this
            // result.
            return Convert.ToDecimal(prix.ToString(FormatagePrix));
        }

        public static decimal ArrondiVELTAVIK6(this decimal prix)
        {
            return Convert.ToDecimal(prix.ToString(FormatagePrix6Decimales));
        }
    }
}
