/*
 * Recognises free-text packaging units by upper-casing the input with the invariant culture and
 * comparing it to the upper-cased constant plus a fixed list of abbreviations and plurals. The
 * constants are the canonical labels, and each matcher maps variant spellings back to one of them.
 * PeutAvoirPCBNonEntier combines five matchers to decide whether a pack count may be fractional.
 */
using System;

namespace MercuDynDonnees.Modeles.Produit
{
    /// <summary>
    /// Canonical packaging unit labels and lenient matchers for their common spellings; every
    /// matcher ignores case and throws on null.
    /// </summary>
    public static class UCDef
    {
        /// <summary>
        /// The canonical label differs from the constant's name; EstUCCubi also accepts CUBI and
        /// CUBIS.
        /// </summary>
        public const string Cubi = "Bib";
        public const string Boite = "Boite";
        public const string Bouteille = "Blle";
        public const string Carton = "Carton";
        public const string Flacon = "Flacon";
        public const string Kg = "Kg";
        public const string Litre = "Litre";
        /// <summary>
        /// ToUpperInvariant keeps the accent, so "pièce" becomes "PIÈCE" and matches; the
        /// unaccented "PIECE" is listed separately in EstUCPiece.
        /// </summary>
        public const string Piece = "Pièce";
        public const string Poche = "Poche";
        public const string Sac = "Sac";
        public const string Sachet = "Sachet";
        public const string Seau = "Seau";
        /// <summary>
        /// Upper-cases to "UNITÉ"; EstUCUnite also lists "U" and "UNT" but not the unaccented
        /// "UNITE", so that spelling returns false.
        /// </summary>
        public const string Unite = "Unité";
        public const string X10 = "x10";
        public const string X100 = "x100";
        public const string X1000 = "x1000";

        public static bool EstUCCubi(string uc)
        {
            uc = uc.ToUpperInvariant();
            return uc == Cubi.ToUpperInvariant() || uc == "BIBS" || uc == "CUBI" || uc == "CUBIS";
        }

        public static bool EstUCBoite(string uc)
        {
            uc = uc.ToUpperInvariant();
            // Only exact matches count, so " BOITE" with a leading space returns false because
            // nothing is trimmed.
            return uc == Boite.ToUpperInvariant() || uc == "BTE" || uc == "BOITES";
        }

        /// <summary>
        /// Only this matcher trims spaces first; the others compare the raw upper-cased text.
        /// </summary>
        public static bool EstUCBouteille(string uc)
        {
            uc = uc.Trim().ToUpperInvariant();
            return uc == Bouteille.ToUpperInvariant() || uc == "BOUTEILLE" || uc == "BOUTEILLES" ||
                   uc == "BLLES" || uc == "BTL";
        }

        public static bool EstUCCarton(string uc)
        {
            uc = uc.ToUpperInvariant();
            // Six spellings map to Carton; for example "ctn" upper-cases to "CTN" and matches.
            return uc == Carton.ToUpperInvariant() || uc == "CAR" || uc == "CTN" || uc == "CARTONS" || uc == "CT" ||
                   uc == "CRT";
        }

        public static bool EstUCFlacon(string uc)
        {
            uc = uc.ToUpperInvariant();
            return uc == Flacon.ToUpperInvariant() || uc == "FLC" || uc == "FLACONS";
        }

        public static bool EstUCKg(string uc)
        {
            uc = uc.ToUpperInvariant();
            // Only "KG", "KILO" and "KILOGRAMME" match; a plural such as "KILOS" returns false.
            return uc == Kg.ToUpperInvariant() || uc == "KILO" || uc == "KILOGRAMME";
        }

        public static bool EstUCLitre(string uc)
        {
            uc = uc.ToUpperInvariant();
            // A single "L" counts as litre.
            return uc == Litre.ToUpperInvariant() || uc == "LITRES" || uc == "L" || uc == "LI";
        }

        public static bool EstUCPiece(string uc)
        {
            uc = uc.ToUpperInvariant();
            return uc == 
                Piece.ToUpperInvariant() || uc == "PIECE" || uc == "PIECES" || uc == "PIÈCES" || uc == "PC" || uc == "PCE";
        }

        public static bool EstUCPoche(string uc)
        {
            uc = uc.ToUpperInvariant();
            return uc == Poche.ToUpperInvariant() || uc == "POCHES" || uc == "PCH";
        }

        public static bool EstUCSac(string uc)
        {
            uc = uc.ToUpperInvariant();
            // "SACHET" is not accepted here; it matches EstUCSachet instead.
            return uc == Sac.ToUpperInvariant() || uc == "SACS";
        }

        public static bool EstUCSachet(string uc)
        {
            uc = uc.ToUpperInvariant();
            return uc == Sachet.ToUpperInvariant() || uc == "SACHETS" || uc == "SCH";
        }

        public static bool EstUCSeau(string uc)
        {
            uc = uc.ToUpperInvariant();
            return uc == Seau.ToUpperInvariant() || uc == "SEAUX" || uc == "SEA";
        }

        public static bool EstUCUnite(string uc)
        {
            uc = uc.ToUpperInvariant();
            return uc == Unite.ToUpperInvariant() || uc == "U" || uc == "UNT";
        }

        public static bool EstUCX10(string uc)
        {
            uc = uc.ToUpperInvariant();
            // A bare number counts as its multiplier, so "10" matches x10, but "X 10" with a space
            // does not.
            return uc == X10.ToUpperInvariant() || uc == "10";
        }

        public static bool EstUCX100(string uc)
        {
            uc = uc.ToUpperInvariant();
            return uc == X100.ToUpperInvariant() || uc == "100";
        }

        public static bool EstUCX1000(string uc)
        {
            uc = uc.ToUpperInvariant();
            return uc == X1000.ToUpperInvariant() || uc == "1000";
        }

        /// <summary>
        /// Weight, volume and multiplier units may carry a fractional pack count; all other units
        /// need a whole number.
        /// </summary>
        public static bool PeutAvoirPCBNonEntier(string uc)
        {
            // For example, "kg" returns true through EstUCKg and "Carton" returns false; a null uc
            // throws from the first matcher's ToUpperInvariant.
            return EstUCKg(uc) || EstUCLitre(uc) || EstUCX10(uc) || EstUCX100(uc) || EstUCX1000(uc);
        }
    }
}
