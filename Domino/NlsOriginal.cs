namespace Domino
{
	using System;
	using System.Text;
	using System.Collections.Generic;

	public partial class Nls {
		/// <summary>
		/// The dictionary name of an original: leading and trailing white space go to prefix and
		/// postfix, each part between OriginalUntranslatePrefix and OriginalUntranslatePostfix
		/// goes to names and stands as {0}, {1}… in the name.
		/// </summary>
		public static String OriginalToName(String original, out StringBuilder prefix, out StringBuilder postfix, out List<String> names) {
			prefix=new StringBuilder();
			postfix=new StringBuilder();
			names=new List<String>();
			int begin=0;
			int end=original.Length;
			while(begin<end && IsSpace(original[begin]))
				prefix.Append(original[begin++]);
			while(end>begin && IsSpace(original[end-1]))
				end--;
			postfix.Append(original,end,original.Length-end);
			StringBuilder name=new StringBuilder();
			for(int i=begin;i<end;i++) {
				int close=original[i]==OriginalUntranslatePrefix?original.IndexOf(OriginalUntranslatePostfix,i+1,end-i-1):-1;
				if(close<0) {
					name.Append(original[i]);
					continue;
				}
				name.Append(QueryUntranslatePrefix).Append(names.Count).Append(QueryUntranslatePostfix);
				names.Add(original.Substring(i+1,close-i-1));
				i=close;
			}
			return name.ToString();
		}

		//-------------------------------------------------

		/// <summary>
		/// The original without the untranslated-part markers.
		/// </summary>
		public static String OriginalToOriginal(String original) {
			return original.Replace(OriginalUntranslatePrefix.ToString(),String.Empty).Replace(OriginalUntranslatePostfix.ToString(),String.Empty);
		}

		//-------------------------------------------------

		private static bool IsSpace(char c) {
			// The markers are no-break spaces, which are not trimmed.
			return Char.IsWhiteSpace(c) && c!=OriginalUntranslatePrefix && c!=OriginalUntranslatePostfix;
		}
	}
}
