using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace MercuDynDonnees.Helpers
{
	public static class Utils
	{
		/// <summary>
		/// Test si une chaîne est du Json valide
		/// demarrer le string par [ pour tester un object JsonArray et { pour tout le reste
		/// </summary>
		public static bool IsValidJson(this string strInput)
		{
			// Throws on a null input, because Trim runs before any check.
			strInput = strInput.Trim();
			// Only text wrapped in braces or brackets is parsed, so bare JSON values such as
			// numbers or quoted strings return false.
			if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || //For object
				(strInput.StartsWith("[") && strInput.EndsWith("]"))) //For array
			{
				try
				{
					JToken.Parse(strInput);
					return true;
				}
				catch (JsonReaderException jex)
				{
					//Exception in parsing json
					Console.WriteLine(jex.Message);
					return false;
				}
				catch (Exception ex) //some other exception
				{
					Console.WriteLine(ex.ToString());
					return false;
				}
			}
			else
			{
				return false;
			}
		}
	}
}
