/*
 * Finds the last weekday (Monday to Friday) of a month, either from any date in it or from a month
 * and a year; only weekends are skipped, and no holiday is considered.
 */
using System;

namespace IxneRo.Helpers
{
    public class Date
    {
        public static DateTime ObtenirDernierJourOuvre(DateTime date)
        {
            // The first of the month plus one month minus one day is the month's last day at
            // midnight; a Sunday goes back two days and a Saturday one day, both landing on
            // Friday.
            DateTime dernierjour = new DateTime(date.Year, date.Month, 1).AddMonths(1).AddDays(-1);

            switch (dernierjour.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    dernierjour = dernierjour.AddDays(-2);
                    break;

                case DayOfWeek.Saturday:
                    dernierjour = dernierjour.AddDays(-1);
                    break;
            }

            return dernierjour;
        }

        public static DateTime ObtenirDernierJourOuvre(int mois, int annee)
        {
            // The DateTime constructor throws ArgumentOutOfRangeException when mois is outside 1
            // to 12 or annee is out of range.
            DateTime dernierjour = new DateTime(annee, mois, 1).AddMonths(1).AddDays(-1);

            switch (dernierjour.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    dernierjour = dernierjour.AddDays(-2);
                    break;

                case DayOfWeek.Saturday:
                    dernierjour = dernierjour.AddDays(-1);
                    break;
            }

            return dernierjour;
        }
    }
}
