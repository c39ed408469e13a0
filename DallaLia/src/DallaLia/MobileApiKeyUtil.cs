/*
 * Builds and converts API keys in two forms and derives a six-digit PIN from a user key.
 * GenerateNewSystemApiKey turns a GUID string and a product letter into a 22-character system key
 * made of "$", a 19-character body, "#" and the letter. ConvertSystemToUserApiKey maps that key to
 * a 20-character user key, and ConvertUserToSystemApiKey undoes each step in reverse order.
 * GetPinForApiKey accepts only keys that ValidateUserKey passes; it combines digit sums of the key
 * and of the current UTC date with a value that depends on the day, so the PIN for a key changes
 * from day to day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DallaLia
{
    internal static class MobileApiKeyUtil
    {
        /// <summary>
        /// Indexed by a character code modulo its length; the same lookup ties a user key's last
        /// character to its index 4 in conversion, validation and PIN generation.
        /// </summary>
        internal static readonly string LETTER_CHARS = "AZXVGLTCIRKPNOMQJSHUFWDEYB";//we will use this for the PIN generation
        internal static int GET_LETTER_CHARS_COUNT
        {
            get { return LETTER_CHARS.Length; }
        }
        private const int SYSTEM_API_KEY_LENGTH = 22;
        private const int USER_API_KEY_LENGTH = 20;
        private const string SYSTEM_API_KEY_BEGIN_MARKER = "$";
        private const string SYSTEM_API_KEY_END_MARKER = "#";

        #region Key Generation

        /// <summary>
        /// A productType that is not a letter returns an empty string. The GUID is upper-cased, its
        /// dashes are removed, and its first 16 characters are kept. The three dash slots of
        /// "XXXX-XXXX-XXXX-XXXX" are then filled with its first, second and third characters, so
        /// 1234ABCD567890EF becomes 12341ABCD25678390EF.
        /// </summary>
        internal static string GenerateNewSystemApiKey(string guid, char productType, bool isProductionEnvironment)
        {
            if (char.IsLetter(productType))
            {
                //remove all dashes
                string systemApiKey = MakeIntoDashUnseperatedString(guid.ToUpper());

                //Always String is 32 chars long, we must shorten it
                systemApiKey = systemApiKey.Substring(0, 16);

                //put dashes every 4 chars
                systemApiKey = MakeIntoDashSeperatedString(systemApiKey, 4);

                //remove Dashes
                StringBuilder systemApiKeyBuilder = new StringBuilder();
                int currentIndex = 0;
                for (int i = 0; i < systemApiKey.Length; i++)
                {
                    if (systemApiKey[i] == '-')
                    {
                        systemApiKeyBuilder.Append(systemApiKey[currentIndex]);
                        currentIndex++;
                    }
                    else
                    {
                        systemApiKeyBuilder.Append(systemApiKey[i]);
                    }
                }
                // Gives 22 characters: "$" at index 0, the body at 1 to 19, "#" at 20 and the
                // product letter at 21, so index 19 below is the last body character.
                // Non-production keys always get 'T' there; in production only a 'T' becomes 'U',
                // and any other character is kept. With product 'p', the non-production example is
                // "$12341ABCD25678390ET#P".
                systemApiKey = SYSTEM_API_KEY_BEGIN_MARKER + systemApiKeyBuilder.ToString() + SYSTEM_API_KEY_END_MARKER + char.ToUpper(productType);


                //we use character 19 to determine if the Key is productive or test. 'U' -> productive, 'T' or other character -> testing
                if (isProductionEnvironment && systemApiKey.Substring(19, 1) == "T")
                {
                    systemApiKey = systemApiKey.Substring(0, 19) + "U" + systemApiKey.Substring(20);
                }
                else if (!isProductionEnvironment && systemApiKey.Substring(19, 1) != "T")
                {
                    systemApiKey = systemApiKey.Substring(0, 19) + "T" + systemApiKey.Substring(20);
                }

                return systemApiKey;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Inserts a dash before every Nth character after the first and never adds one at the end,
        /// so "ABCDEFGH" with 4 gives "ABCD-EFGH"; null or empty input gives an empty string.
        /// </summary>
        private static string MakeIntoDashSeperatedString(string strAboutToBeDashed, int DashEveryNthCharacter)
        {
            if (!string.IsNullOrEmpty(strAboutToBeDashed))
            {
                StringBuilder bldNewString = new StringBuilder();

                for (int i = 0; i < strAboutToBeDashed.Length; i++)
                {
                    if (i != 0 && i % DashEveryNthCharacter == 0)
                    {
                        bldNewString.Append("-");
                    }
                    bldNewString.Append(strAboutToBeDashed[i]);
                }
                return bldNewString.ToString();
            }
            return string.Empty;
        }

        private static string MakeIntoDashUnseperatedString(string strAboutToBeUndashed)
        {
            if (!string.IsNullOrEmpty(strAboutToBeUndashed))
            {
                return strAboutToBeUndashed.Replace("-", "");
            }
            return string.Empty;
        }

        /// <summary>
        /// Expects the 22-character system key. Removing indexes 14, 9 and 4 from the 19-character
        /// body, starting from the back, keeps the earlier indexes valid. It drops only the copies
        /// of the first three characters, which ConvertUserToSystemApiKey rebuilds. The 16
        /// characters left are dashed again and reversed, which puts dashes back at indexes 4, 9
        /// and 14.
        /// </summary>
        internal static string ConvertSystemToUserApiKey(string systemApiKey)
        {
            string userApiKey = systemApiKey;

            #region Remove Substring
            //remove leeding and ending marker Step 1 : [System Key]
            userApiKey = userApiKey.Replace(SYSTEM_API_KEY_BEGIN_MARKER, "");
            userApiKey = userApiKey.Replace(SYSTEM_API_KEY_END_MARKER, "");

            //detach product indactor Step 2 : [System Key]
            char productIdicator = systemApiKey[SYSTEM_API_KEY_LENGTH - 1];
            // The product letter was read from the original key at index 21, because removing the
            // markers shifted positions in userApiKey; dropping the last character here leaves the
            // 19-character body.
            userApiKey = userApiKey.Substring(0, userApiKey.Length - 1);


            //remove the dashes 3,2,1 now backswards !Step 3 : [System Key]
            StringBuilder tmpFinalUserApiKey = new StringBuilder(userApiKey);
            tmpFinalUserApiKey.Remove(14, 1);
            tmpFinalUserApiKey.Remove(9, 1);
            tmpFinalUserApiKey.Remove(4, 1);
            userApiKey = tmpFinalUserApiKey.ToString();

            //put dash every 4 chars again Step 4 : [User Key]
            userApiKey = MakeIntoDashSeperatedString(userApiKey, 4);
            #endregion

            //reverse the string Step 5 : [User Key]
            userApiKey = ReverseString(userApiKey);

            //- replace 5th char with Indactor char from ProduuctType
            tmpFinalUserApiKey = new StringBuilder(userApiKey);

            // Overwrites the dash at index 4 with LETTER_CHARS[indicator % length]; for 'P' (code
            // 80) that is index 80 % 26 = 2.
            int index = productIdicator % GET_LETTER_CHARS_COUNT;
            tmpFinalUserApiKey[4] = LETTER_CHARS[index];

            //- swap 4th,11th chars
            char tmp = tmpFinalUserApiKey[10];
            // The swaps touch indexes 3, 5, 10 and 16 only, so the dashes at 9 and 14 that
            // ValidateUserKey checks stay in place.
            tmpFinalUserApiKey[10] = tmpFinalUserApiKey[3];
            tmpFinalUserApiKey[3] = tmp;

            //- swap 6th,17th chars
            tmp = tmpFinalUserApiKey[16];
            tmpFinalUserApiKey[16] = tmpFinalUserApiKey[5];
            tmpFinalUserApiKey[5] = tmp;

            //- Manualy Adjust char 3
            int lowerRange = (int)'A';
            int higherRange = (int)'Z';
            int charValue = (int)tmpFinalUserApiKey[2];
            // Index 2 moves up by 2 only for 'A' to 'X' ('A' becomes 'C'), and index 12 moves up
            // by 4 only for 'A' to 'V' ('B' becomes 'F'). Digits are left unchanged.
            if (charValue >= lowerRange && charValue + 2 <= higherRange)
            {
                tmpFinalUserApiKey[2] = ((char)(charValue + 2));
            }
            //- Manualy Adjust char 13
            charValue = (int)tmpFinalUserApiKey[12];
            if (charValue >= lowerRange && charValue + 4 <= higherRange)
            {
                tmpFinalUserApiKey[12] = ((char)(charValue + 4));
            }

            // Appending the product letter gives 20 characters, the length that ValidateUserKey
            // requires.
            return tmpFinalUserApiKey.ToString() + productIdicator.ToString();
        }

        /// <summary>
        /// Expects at least 20 characters and takes index 19 as the product letter; each later step
        /// undoes one step of ConvertSystemToUserApiKey in the opposite order.
        /// </summary>
        internal static string ConvertUserToSystemApiKey(string userApiKey)
        {
            //Step 1: [System Key]
            //Cut off last character
            StringBuilder bld = new StringBuilder(userApiKey);
            char productIndicator = bld[19];
            bld.Remove(19, 1);

            //Step 2: [System Key]
            //- Manualy Adjust char 3
            int lowerRange = (int)'A';
            int higherRange = (int)'Z';
            int charValue = (int)bld[2];
            // Shifts back only when the result stays within 'A' to 'Z', so 'C' returns to 'A'
            // while digits are left alone.
            if (charValue - 2 >= lowerRange && charValue <= higherRange)
            {
                bld[2] = ((char)(charValue - 2));
            }
            //- Manualy Adjust char 13
            charValue = (int)bld[12];
            if (charValue - 4 >= lowerRange && charValue <= higherRange)
            {
                bld[12] = ((char)(charValue - 4));
            }

            //Step 3: [System Key]
            //- swap 4th,11th chars
            char tmp = bld[3];
            bld[3] = bld[10];
            bld[10] = tmp;

            //- swap 6th,17th chars
            tmp = bld[5];
            bld[5] = bld[16];
            bld[16] = tmp;

            //Step 4: [System Key]
            //set 5th character to dash
            bld[4] = '-';

            //Step 5: [System Key]
            //reverse the string
            string tmpUserApiKey = ReverseString(bld.ToString());

            // After the reversal, dashes sit at indexes 4, 9 and 14. Each one is replaced in turn
            // by the reversed string's character 0, 1 and 2, which restores the 19-character body
            // that GenerateNewSystemApiKey produced.
            int dashCounter = 0;
            bld = new StringBuilder(tmpUserApiKey);
            for (int i = 0; i < tmpUserApiKey.Length; i++)
            {
                if (tmpUserApiKey[i] == '-')
                {
                    bld[i] = tmpUserApiKey[dashCounter];
                    dashCounter++;
                }
                else
                {
                    bld[i] = tmpUserApiKey[i];
                }
            }

            // Rebuilds the 22-character system form: "$", the body, "#" and the upper-cased
            // product letter.
            tmpUserApiKey = SYSTEM_API_KEY_BEGIN_MARKER + bld.ToString() + SYSTEM_API_KEY_END_MARKER + char.ToUpper(productIndicator);

            return tmpUserApiKey;
        }

        /// <summary>
        /// Pushes every character onto a stack and pops them back off, which gives the reversed
        /// string; null or empty input gives an empty string.
        /// </summary>
        private static string ReverseString(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                Stack<char> stk = new Stack<char>();

                //Push the characters
                foreach (char character in str)
                {
                    stk.Push(character);
                }
                StringBuilder bld = new StringBuilder();
                while (stk.Count > 0)
                {
                    bld.Append(stk.Pop());
                }
                return bld.ToString();
            }
            else
            {
                return string.Empty;
            }
        }
        #endregion
        #region PIN Generation

        /// <summary>
        /// Returns an empty string for any key that ValidateUserKey rejects. A digit sum below 10
        /// is padded to two characters, with '7' for the key and '5' for the date, so 5 becomes
        /// "57"; only the first two digits are read later.
        /// </summary>
        internal static string GetPinForApiKey(string userApiKey)
        {
            if (!string.IsNullOrEmpty(userApiKey))
            {
                userApiKey = userApiKey.ToUpper().Trim();
            }
            if (ValidateUserKey(userApiKey))
            {
                //0 -- Calculate Checksum of the API Key
                int checksumInt = PerformChecksum(userApiKey);
                string checksum = checksumInt.ToString();
                //Add a "7" if only one character
                if (checksum.Length == 1)
                {
                    checksum = checksum + "7";
                }

                //1 -- Calculate Checksum of the Date created (short date plus two-digit year)
                string dateCreated = DateTime.Now.ToUniversalTime().ToShortDateString() + DateTime.Now.ToUniversalTime().Year.ToString().Substring(2);
                checksumInt = PerformChecksum(dateCreated);
                dateCreated = checksumInt.ToString();
                //Add a "5" if only one character
                if (dateCreated.Length == 1)
                {
                    dateCreated = dateCreated + "5";
                }

                //2 -- retrive character for day from 5th Character
                bool keyCharacterWasCorrect = false;
                string keyCharacterDay = string.Empty;
                char productIndicator = userApiKey[19];
                char indicatorCharacter = userApiKey[4];
                int characterInt = productIndicator % GET_LETTER_CHARS_COUNT;
                if (indicatorCharacter == LETTER_CHARS[characterInt])
                {
                    keyCharacterWasCorrect = true;
                    // Because the indicator equals LETTER_CHARS[characterInt], this is twice its
                    // code plus the UTC day minus the weekday number. For 'A' to 'Z' it is at
                    // least 2×65 + 1 − 6 = 125, so two trailing digits always exist. For example,
                    // 'A' (65) on day 15, a Wednesday (3), gives 65 + 15 + 65 − 3 = 142, and "42"
                    // is kept.
                    keyCharacterDay = ((int)indicatorCharacter + DateTime.Now.ToUniversalTime().Day + ((int)LETTER_CHARS[characterInt] - (int)DateTime.Now.ToUniversalTime().DayOfWeek)).ToString();
                    keyCharacterDay = keyCharacterDay.Substring(keyCharacterDay.Length - 2, 2);
                }

                //3 -- Build PIN
                string pin = string.Empty;
                if (keyCharacterWasCorrect)
                {
                    int lockStart, lockEnd, crlStart, apiKeyStart, crcStart, crcEnd;
                    int.TryParse(keyCharacterDay[0].ToString(), out lockStart);
                    int.TryParse(keyCharacterDay[1].ToString(), out lockEnd);
                    int.TryParse(checksum[0].ToString(), out crlStart);
                    int.TryParse(checksum[1].ToString(), out apiKeyStart);
                    int.TryParse(dateCreated[0].ToString(), out crcStart);
                    int.TryParse(dateCreated[1].ToString(), out crcEnd);
                    // Each of the six digits indexes this ten-character table. The PIN takes them
                    // in this order: day digit 2, day digit 1, date-sum digit 2, key-sum digit 2,
                    // date-sum digit 1, key-sum digit 1.
                    string str = "2645309718";
                    char[] numbers = str.ToCharArray();
                    char[] pinArray = { numbers[lockEnd], numbers[lockStart], numbers[crcEnd], numbers[apiKeyStart], numbers[crcStart], numbers[crlStart] };
                    pin = String.Join("", pinArray);

                    return pin;
                }
            }
            return string.Empty;
        }

        #endregion

        #region Validation
        /// <summary>
        /// After upper-casing and trimming, accepts only a 20-character key whose last character
        /// and index 4 are letters, whose indexes 9 and 14 are dashes, and whose index 4 equals
        /// LETTER_CHARS[last % length].
        /// </summary>
        private static bool ValidateUserKey(string key)
        {
            if (!string.IsNullOrEmpty(key))
            {
                key = key.ToUpper().Trim();
            }
            if (!string.IsNullOrEmpty(key) && key.Length == USER_API_KEY_LENGTH)
            {
                //key characters are in certain ranges, in certain positions, sonce the key was generated using them
                //19 is always a captial letter ("T", "U", "X", "PT", "PU", etc.)
                char productIndicator = key[USER_API_KEY_LENGTH - 1];
                //4 is always a capital letter
                bool correctCharacters = char.IsLetter(productIndicator) && char.IsLetter(key[4]);
                //9 and 14 are always dash
                correctCharacters = correctCharacters && key[9] == '-' && key[14] == '-';
                if (correctCharacters)
                {
                    //each key has an indicator character based on its use
                    //this indicator is at position 19
                    //the exact indactor character occurs then at position 4
                    int index = productIndicator % GET_LETTER_CHARS_COUNT;
                    if (key[4] == LETTER_CHARS[index])
                    {
                        return true;
                    }
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Adds up the decimal digits and ignores every other character, so "A1B2C3" gives 6; null
        /// or empty input gives 0.
        /// </summary>
        private static int PerformChecksum(string strAboutToBeChecksummed)
        {
            if (!string.IsNullOrEmpty(strAboutToBeChecksummed))
            {
                int checkSumResaultInt = 0;
                for (int i = 0; i < strAboutToBeChecksummed.Length; i++)
                {
                    if (Char.IsDigit(strAboutToBeChecksummed[i]))
                    {
                        checkSumResaultInt += Int32.Parse(strAboutToBeChecksummed[i].ToString());
                    }
                }
                return checkSumResaultInt;
            }
            return 0;
        }

        #endregion
    }
}
