/*
 * Holds the import settings read at startup and checks them. Validate throws ArgumentNullException
 * naming the first string property, in declaration order, that is null or empty.
 */
using System;

namespace ImportCSV.Configuration
{
    public class ImportConfiguration
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }
        public string FileLocation { get; set; }
        public string SuccessfullyImportedFileLocation { get; set; }
        public string FailedImportedFileLocation { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Validate does not check this flag, so it stays false unless the configuration sets it.
        /// </summary>
        public bool AlwaysOverwrite { get; set; }

        public ImportConfiguration()
        {
            AlwaysOverwrite = false;
        }

        /// <summary>
        /// An empty string counts as missing. With Username set but Password empty, the exception
        /// names Password and the later settings are not examined.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(Username))
                throw new ArgumentNullException(nameof(Username));

            if (string.IsNullOrEmpty(Password))
                throw new ArgumentNullException(nameof(Password));

            if (string.IsNullOrEmpty(Database))
                throw new ArgumentNullException(nameof(Database));

            if (string.IsNullOrEmpty(FileLocation))
                throw new ArgumentNullException(nameof(FileLocation));

            if (string.IsNullOrEmpty(SuccessfullyImportedFileLocation))
                throw new ArgumentNullException(nameof(SuccessfullyImportedFileLocation));

            if (string.IsNullOrEmpty(FailedImportedFileLocation))
                throw new ArgumentNullException(nameof(FailedImportedFileLocation));

            if (string.IsNullOrEmpty(Version))
                throw new ArgumentNullException(nameof(Version));
        }
    }
}
