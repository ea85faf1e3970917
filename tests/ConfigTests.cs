/*
 * Checks how Config.Load turns a properties file into Config's values. Each test writes its keys
 * through a TempFolder, makes that folder the working directory, then loads. Dispose puts the
 * working directory back before disposing the folder, because the working directory is shared by
 * the whole process and later tests would otherwise load from here.
 */
using System;
using System.Configuration;
using System.IO;
using Xunit;

namespace asyncuploader.Tests
{
    public class ConfigTests : IDisposable
    {
        private readonly TempFolder _folder = new TempFolder();
        /// <summary>
        /// Saved when the test object is built so Dispose can restore it; xUnit builds a new
        /// instance for each test.
        /// </summary>
        private readonly string _workingDirectory = Environment.CurrentDirectory;

        private void Load(params (string key, string value)[] values)
        {
            // The working directory is switched before Config.Load so that the load finds the file
            // just written.
            _folder.WriteProperties(values);
            Environment.CurrentDirectory = _folder.Path;
            Config.Load();
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _workingDirectory;
            _folder.Dispose();
        }

        [Fact]
        public void ARequiredKeyThatIsBlankOrMissingThrowsNamingIt()
        {
            // The first case gives the key an empty value and the second a null one; both must
            // throw, and the message must name the key.
            Assert.Contains("username", Assert.Throws<ConfigurationErrorsException>(() => Load(("username", ""))).Message);
            Assert.Contains("account.id", Assert.Throws<ConfigurationErrorsException>(() => Load(("account.id", null))).Message);
        }

        [Fact]
        public void AMalformedGuidThrowsFormatExceptionNamingItsKey()
        {
            // folder.id may be left out, but a value that is present and is not a GUID still
            // fails, and the message must name the key.
            Assert.Contains("folder.id", Assert.Throws<FormatException>(() => Load(("folder.id", "abc"))).Message);
        }

        [Fact]
        public void AbsentOptionalKeysTakeTheirDefaults()
        {
            // folder.id is given as an empty string and still yields Guid.Empty, so a blank value
            // counts as absent for it.
            Load(("progress.interval", null), ("number.of.files", null), ("verbose", null), ("folder.id", ""), ("processed.folder.path", null));
            Assert.Equal(2500, Config.ProgressInterval);
            Assert.Equal(-1, Config.NumberOfFiles);
            Assert.False(Config.Verbose);
            Assert.Equal(Guid.Empty, Config.FolderId);
            Assert.Null(Config.ProcessedFolderPath);
        }

        [Fact]
        public void TrailingSeparatorsAreTrimmedAndMissingOutputFoldersCreated()
        {
            // Two trailing slashes and one trailing slash are both stripped.
            Load(("input.folder.path", _folder["in"] + "//"), ("processed.folder.path", _folder["out/processed"] + "/"));
            Assert.Equal(_folder["in"], Config.InputFolderPath);
            Assert.Equal(_folder["out/processed"], Config.ProcessedFolderPath);
            Assert.True(Directory.Exists(_folder["out/processed"]));
            // "downloaded" is not named in the properties, yet it must exist after loading.
            Assert.True(Directory.Exists(_folder["downloaded"]));
        }

        [Fact]
        public void AMissingInputFolderThrowsArgumentException()
        {
            Assert.Contains(_folder["nowhere"], Assert.Throws<ArgumentException>(() => Load(("input.folder.path", _folder["nowhere"]))).Message);
        }
    }
}
