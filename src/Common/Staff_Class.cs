/*
 * Keeps one staff record per user, saves and loads a list of them as staff.xml in the configured
 * init directory, and stores passwords as salted PBKDF2 hashes. SetPassword draws a fresh salt and
 * stores the hash beside it. VerifyPassword repeats the derivation with the stored salt, so the
 * two depend on the same PasswordSalt. Store and Restore write errors to the log instead of
 * throwing, so a failed save is invisible to the caller, and a failed or absent load returns null.
 */
using System;
using Common;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Common
{
    /// <summary>
    /// Public settable properties and a parameterless constructor let XmlSerializer rebuild each
    /// entry. Only PWD is left out of the XML.
    /// </summary>
    [Serializable]
    public class Staff_Class : ICloneable
    {
        [XmlElement("ID")]
        public long ID { get; set; }
        [XmlElement("LineId")]
        public int LineId { get; set; }
        [XmlElement("Permission")]
        public int Permission { get; set; } = 0;
        [XmlElement("StaffIndex")]
        public int StaffIndex { get; set; }
        [XmlElement("Login")]
        public string Login { get; set; } = "";
        [XmlElement("FullName")]
        public string FullName { get; set; } = "";
        [XmlElement("Comment")]
        public string Comment { get; set; } = "";
        /// <summary>
        /// Holds the plain text given to SetPassword for the running session. XmlIgnore keeps it
        /// out of staff.xml, so after Restore it is empty and only the hash and salt remain.
        /// </summary>
        [XmlIgnore]
        public string PWD { get; set; } = "";
        [XmlElement("PasswordHash")]
        public string PasswordHash { get; set; } = "";
        /// <summary>
        /// Starts at the fixed legacy constant, so an entry read from XML without a PasswordSalt
        /// element keeps that value. SetPassword replaces it with a random salt.
        /// </summary>
        [XmlElement("PasswordSalt")]
        public string PasswordSalt { get; set; } = LegacyPasswordSalt;

        private const string LegacyPasswordSalt = "PLACEHOLDER0SALT";

        [XmlElement("StaffEAN13")]
        public string StaffEAN13 { get; set; } = "";
        [XmlElement("StaffField1")]
        public string StaffField1 { get; set; } = "";

        public Staff_Class()
        {

        }
        public Staff_Class(string _userName)
        {
            Login = _userName;
        }

        public static Staff_Class GetAdminStaff()
        {
            // Built in memory with Permission 255 and no password, so PasswordHash stays empty and
            // VerifyPassword returns false for any input.
            return new Staff_Class("Jalvaza")
            {
                FullName = "Jalvaza administrator",
                Permission = 255
            };
        }


        /// <summary>
        /// MemberwiseClone copies every property. All of them are value types or immutable strings,
        /// so editing the copy leaves the original unchanged.
        /// </summary>
        public object Clone() { return MemberwiseClone(); }
        public Staff_Class Copy() { return (Staff_Class)this.Clone(); }

        public void SetPassword(string password)
        {
            // Null becomes an empty PWD. A blank or whitespace password clears the hash but keeps
            // the old salt, which makes VerifyPassword fail until a real password is set.
            PWD = password ?? "";

            if (string.IsNullOrWhiteSpace(password))
            {
                PasswordHash = "";
                return;
            }

            // A new salt is drawn on every call, so setting the same password twice yields two
            // different hashes.
            PasswordSalt = GenerateSalt();
            PasswordHash = HashPassword(password, PasswordSalt);
        }

        public bool VerifyPassword(string password)
        {
            if (password == null)
                return false;

            if (string.IsNullOrEmpty(PasswordHash) || string.IsNullOrEmpty(PasswordSalt))
                return false;

            // Whitespace-only input is refused even when a hash exists, matching SetPassword,
            // which never hashes such input.
            if (string.IsNullOrWhiteSpace(password))
                return false;

            string inputHash = HashPassword(password, PasswordSalt);
            return PasswordHash == inputHash;
        }

        /// <summary>
        /// 32 random bytes encode to a 44-character Base64 string. The salt is kept in that text
        /// form and decoded again by HashPassword.
        /// </summary>
        private static string GenerateSalt(int size = 32)
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var saltBytes = new byte[size];
                rng.GetBytes(saltBytes);
                return Convert.ToBase64String(saltBytes);
            }
        }

        /// <summary>
        /// Runs PBKDF2 over SHA-256 with 10000 iterations and returns the 32 derived bytes as 44
        /// Base64 characters. A salt that is not valid Base64 makes Convert.FromBase64String throw
        /// FormatException.
        /// </summary>
        private static string HashPassword(string password, string salt)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(
                password,
                Convert.FromBase64String(salt),
                10000,
                HashAlgorithmName.SHA256))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }

        /// <summary>
        /// Writes the whole list to staff.xml, replacing any earlier file. A null list writes
        /// nothing, and any exception is logged rather than thrown.
        /// </summary>
        public static void Store(MainParameters mParam, List<Staff_Class> results)
        {
            if (results == null)
                return;

            try
            {
                var path = Path.Combine(mParam.InitDirectory, "staff.xml");

                var xmlSerializer = new XmlSerializer(typeof(List<Staff_Class>));

                using (var streamWriter = new StreamWriter(path))
                {
                    xmlSerializer.Serialize(streamWriter, results);
                }
            }
            catch (Exception ex)
            {
                Logging.LogCatch(mParam, ex.Message, "Staff_Class Store");
            }
        }
        /// <summary>
        /// Returns null both when staff.xml is absent and when reading fails. XmlSerializer reports
        /// malformed XML as InvalidOperationException, and both catch branches log it the same way.
        /// </summary>
        public static List<Staff_Class> Restore(MainParameters mParam)
        {
            List<Staff_Class> ss = null;

            try
            {
                var xmlSerializer = new XmlSerializer(typeof(List<Staff_Class>));
                var path = Path.Combine(mParam.InitDirectory, "staff.xml");
                if (File.Exists(path))
                {
                    using (var streamReader = new StreamReader(path))
                    {
                        ss = (List<Staff_Class>)xmlSerializer.Deserialize(streamReader);
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                Logging.LogCatch(mParam, ex.Message, "Staff_Class Restore");
            }
            catch (Exception ex)
            {
                Logging.LogCatch(mParam, ex.Message, "Staff_Class Restore");
            }

            return ss;
        }
    }
}
