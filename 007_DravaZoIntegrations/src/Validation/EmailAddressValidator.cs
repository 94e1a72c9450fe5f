/*
 * Checks an email address by hand in one left-to-right pass. It tests overall length and a single
 * '@' first, then the local part one character at a time, then the domain one label at a time. It
 * returns true only when every rule holds, and it never indexes out of range for any string input.
 */
using System;

namespace DravaZo.Integrations.Validation
{
    public static class EmailAddressValidator
    {
		public static bool IsValid(string email)
		{
			// Null, empty, or longer than 254 characters is rejected before any indexing.
			if (string.IsNullOrEmpty(email) || email.Length > 254)
			{
				return false;
			}

			int atIndex = email.IndexOf('@');
			// Rejects a missing or leading '@' (index -1 or 0), a local part over 64 characters, a
			// second '@', or an '@' as the last character; this also keeps domainStart below in
			// range.
			if (atIndex <= 0 || atIndex > 64 || atIndex != email.LastIndexOf('@') || atIndex == (email.Length - 1))
			{
				return false;
			}

			if (email[0] == '.' || email[atIndex - 1] == '.')
			{
				return false;
			}

			bool previousWasDot = false;
			for (int i = 0; i < atIndex; i++)
			{
				char current = email[i];
				if (current == '.')
				{
					if (previousWasDot)
					{
						return false;
					}
					previousWasDot = true;
					continue;
				}

				previousWasDot = false;
				if (!IsLocalPartCharacter(current))
				{
					return false;
				}
			}

			int domainStart = atIndex + 1;
			if ((email.Length - domainStart) > 253 || email[domainStart] == '.' || email[email.Length - 1] == '.')
			{
				return false;
			}

			// Each label must be 1 to 63 letters, digits or hyphens and may not start or end with
			// a hyphen; "a@b-.com" fails at the dot because previousDomainChar is '-'.
			int currentLabelLength = 0;
			bool currentLabelStartsWithHyphen = false;
			char previousDomainChar = '\0';
			for (int i = domainStart; i < email.Length; i++)
			{
				char current = email[i];
				if (current == '.')
				{
					if (currentLabelLength == 0 || currentLabelLength > 63 || currentLabelStartsWithHyphen || previousDomainChar == '-')
					{
						return false;
					}
					currentLabelLength = 0;
					currentLabelStartsWithHyphen = false;
					previousDomainChar = current;
					continue;
				}

				if (!IsAsciiLetterOrDigit(current) && current != '-')
				{
					return false;
				}

				if (currentLabelLength == 0)
				{
					currentLabelStartsWithHyphen = current == '-';
				}

				currentLabelLength++;
				previousDomainChar = current;
			}

			// The last label has no closing dot, so it gets the same checks here.
			return currentLabelLength > 0 && currentLabelLength <= 63 && !currentLabelStartsWithHyphen && previousDomainChar != '-';
		}

		private static bool IsLocalPartCharacter(char character)
		{
			return IsAsciiLetterOrDigit(character)
				|| character == '!'
				|| character == '#'
				|| character == '$'
				|| character == '%'
				|| character == '&'
				|| character == '\''
				|| character == '*'
				|| character == '+'
				|| character == '-'
				|| character == '/'
				|| character == '='
				|| character == '?'
				|| character == '^'
				|| character == '_'
				|| character == '`'
				|| character == '{'
				|| character == '|'
				|| character == '}'
				|| character == '~';
		}

		private static bool IsAsciiLetterOrDigit(char character)
		{
			return (character >= 'a' && character <= 'z')
				|| (character >= 'A' && character <= 'Z')
				|| (character >= '0' && character <= '9');
		}
	}
}
