/*
 * Signs requests. CreateDigest derives a 20-byte key by PBKDF2 from the ASCII password, using the
 * SDK code decoded by FromBase32 as salt. It then computes an HMAC over the created date-time,
 * method, command and body, and returns the date-time together with the hash as uppercase hex.
 * FromBase32 packs five bits per character into 20 bytes, and BinAnd carries leftover bits into
 * the next byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PunktirADrv
{
    public static class TDigest
    {
        /// <summary>
        /// Создать digest
        /// </summary>
        public static List<String> CreateDigest(string APassword, string ASDKCode, string AMethod, string ABody, string ACmd, String ACreatedDT)
        {
            try
            {
                byte[] Key;
                // 8192 iterations; a null password or SDK code throws inside this try, so
                // CreateDigest returns null.
                using (Rfc2898DeriveBytes PBKDF2 = new Rfc2898DeriveBytes(Encoding.ASCII.GetBytes(APassword),
                    FromBase32(ASDKCode), 8192))
                {
                    Key = PBKDF2.GetBytes(20);
                }

                List<String> DigestAndHash = new List<string>();
                // HMAC.Create returns the platform's default HMAC algorithm, so the hash length
                // follows that default.
                HMAC Hmac = HMAC.Create();
                Hmac.Key = Key;
                byte[] Message = Encoding.UTF8.GetBytes(ACreatedDT);
                // The parts are joined without separators in this order; reordering them changes
                // the digest.
                Message = Message.Concat(Encoding.UTF8.GetBytes(AMethod)).ToArray();
                Message = Message.Concat(Encoding.UTF8.GetBytes(ACmd)).ToArray();
                Message = Message.Concat(Encoding.UTF8.GetBytes(ABody)).ToArray();
                // BitConverter.ToString gives dash-separated uppercase pairs; removing the dashes
                // leaves two hex digits per byte.
                string hash =
                    BitConverter.ToString(Hmac.ComputeHash(Message)).Replace("-",
                        "");
                Hmac.Clear();
                // Callers get exactly two items: the created date-time, then the hash.
                DigestAndHash.Add(ACreatedDT);
                DigestAndHash.Add(hash);
                
                return DigestAndHash;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Keeps the low AShift bits of AByte and moves them to the top of a byte; for AByte 22 and
        /// AShift 2, (22 &amp; 3) &lt;&lt; 6 gives 128.
        /// </summary>
        private static byte BinAnd(byte AByte, byte AShift)
        {
            try
            {
                switch (AShift)
                {
                    case 1:
                        return (byte) ((AByte & 1) << 7);
                    case 2:
                        return (byte) ((AByte & 3) << 6);
                    case 3:
                        return (byte) ((AByte & 7) << 5);
                    case 4:
                        return (byte) ((AByte & 15) << 4);
                    case 5:
                        return (byte) ((AByte & 31) << 3);
                    case 6:
                        return (byte) ((AByte & 63) << 2);
                    case 7:
                        return (byte) ((AByte & 127) << 1);
                    default:
                        return AByte;
                }
            }
            catch
            {
                return 0;
            }
        }
        
        /// <summary>
        /// Перевести ключ из base32 в шестнадцатеричный формат с указанием длины в 20 байт
        /// </summary>
        private static byte[] FromBase32(string AKey)
        {
            byte[] Result = new byte[20];
            AKey = AKey.Replace("-", "");
            // Only a 32-character key, counted after hyphens are removed, is decoded, since 32
            // characters of 5 bits fill exactly 160 bits; any other length returns Result
            // undecoded.
            if (AKey.Length == 32)
            {
                try
                {
                    int Shift = 0;
                    int TempByte = 0;
                    int CharIndex = -1;
                    // Lookups are case sensitive, and I, L, O and U are absent.
                    string Base32Chars = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

                    // Shift counts the low bits of the last character read that did not fit, and
                    // TempByte holds those bits already moved to the top of the next byte; every
                    // eight characters fill five bytes.
                    for (int ByteIndex = 0; ByteIndex < 20; ByteIndex++) // слово на максимм 20байт
                    {
                        bool OverByte = true; //байт превышает маску
                        CharIndex++;
                        int ResultByte = 0;
                        int CurByte = TempByte;
                        // A character outside the alphabet gives CharValue 0, so this byte is
                        // written as 0 and the carried state is left unchanged.
                        int CharValue = Base32Chars.IndexOf(AKey[CharIndex]) + 1;
                        if (CharValue > 0) // Если найден символ Base32 в таблице
                        {
                            // With more than 3 bits carried, this character completes the byte
                            // with its top bits, and no second character is read.
                            if (Shift > 3) //здесь мы очищаем левую часть байта не смещая его.
                            {
                                Shift = Math.Abs(3 - Shift);
                                CurByte = CurByte + (CharValue - 1 >> Shift);
                                OverByte = false;
                            }
                            else //если не выходит за 5 бит слева, то мы его сдвигаем вправо на 3 и прибавляем
                            {
                                // For a key starting "Z1": 'Z' has index 31 and Shift becomes 3,
                                // giving 248; then '1' adds 1 >> 2 = 0, so byte 0 is 248, and the
                                // low two bits of 1 carry over as 64.
                                Shift = 3 - Shift;
                                CurByte = CurByte + (CharValue - 1 << Shift);
                            }

                            ResultByte = CurByte;

                            if (OverByte) //если при сдвиге вправо оказалось что длина превышает 1 байт,
                            {
                                CharIndex++;
                                if (Base32Chars.Length > CharIndex)
                                {
                                    CharValue = Base32Chars.IndexOf(AKey[CharIndex]) + 1; // второй символ
                                    if (CharValue > 0) // Если найден символ Base32 в таблице
                                    {
                                        CurByte = CharValue - 1;
                                        Shift = 5 - Shift;
                                        ResultByte = ResultByte + (CurByte >> Shift);
                                        TempByte = BinAnd((byte) CurByte, (byte) Shift);
                                    }
                                }
                            }
                            else
                            {
                                TempByte = BinAnd((byte) (CharValue - 1), (byte) Shift);
                            }
                        }

                        Result.SetValue((byte) ResultByte, ByteIndex);
                    }
                }
                catch
                {
                    // Any exception during decoding returns a fresh 20-byte array instead of a
                    // partial result.
                    return new byte[20];
                }
            }

            return Result;
        }
    }
}
