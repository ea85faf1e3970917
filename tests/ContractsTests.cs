/*
 * Tests the status flags of UploadFile, the completion of UploadFolder, and VitriumVersionSimple's
 * progress taken from the service's processing steps. A progress number stands for a state:
 * Config.UPLOAD_FAIL_CODE means a failed upload, -1 means failed processing, 50 means still
 * processing and 100 means done.
 */
using System.Collections.Generic;
using System.IO;
using asyncuploader.Contracts;
using Vitrium.ppdf.Contracts;
using Xunit;

namespace asyncuploader.Tests
{
    public class ContractsTests
    {
        /// <summary>
        /// A null progress leaves VitriumInfo unset, which stands for a file that has not been
        /// uploaded yet.
        /// </summary>
        private static UploadFile FileAt(int? progress)
        {
            var file = new UploadFile();
            if (progress != null)
            {
                file.VitriumInfo = new VitriumVersionSimple();
                file.VitriumInfo.UpdateProgress(progress.Value, null);
            }
            return file;
        }

        [Fact]
        public void AFileStatusFollowsItsProgress()
        {
            var notUploaded = FileAt(null);
            Assert.False(notUploaded.UploadCompleted);
            Assert.False(notUploaded.ProcessingCompleted);

            // A failed upload counts as completed processing but not as failed processing.
            var uploadFailed = FileAt(Config.UPLOAD_FAIL_CODE);
            Assert.True(uploadFailed.UploadFailed);
            Assert.True(uploadFailed.ProcessingCompleted);
            Assert.False(uploadFailed.ProcessingFailed);

            var processingFailed = FileAt(-1);
            Assert.False(processingFailed.UploadFailed);
            Assert.True(processingFailed.ProcessingFailed);
            Assert.True(processingFailed.ProcessingCompleted);

            var processing = FileAt(50);
            Assert.False(processing.ProcessingCompleted);
            Assert.False(processing.ProcessedSuccessfully);

            var processed = FileAt(100);
            Assert.True(processed.ProcessedSuccessfully);
            Assert.False(processed.ProcessingFailed);
        }

        [Fact]
        public void TheTitleIsThePdfsOwnCutTo200OnlyWithUsePdfTitleElseTheFileName()
        {
            using (var folder = new TempFolder())
            {
                // The PDF's own title is 250 characters long, so the test can check that it is cut
                // to 200.
                var pdf = UploadFileFactory.FromPath(folder.WritePdf("titled.pdf", new string('t', 250)));
                File.WriteAllText(folder["broken.pdf"], "not a PDF");
                var broken = UploadFileFactory.FromPath(folder["broken.pdf"]);

                // FileTitle is read after each change to UsePdfTitle, so the title is chosen when
                // it is read, not when FromPath builds the file. The static flag is set back to
                // false at the end.
                Config.UsePdfTitle = true;
                Assert.Equal(new string('t', 200), pdf.FileTitle);
                // A file that is not a PDF falls back to its name without the extension, even with
                // UsePdfTitle set.
                Assert.Equal("broken", broken.FileTitle);
                Config.UsePdfTitle = false;
                Assert.Equal("titled", pdf.FileTitle);
            }
        }

        [Fact]
        public void AFolderIsCompletedWhenEachOfItsFilesIsProcessedOrFailed()
        {
            var folder = new UploadFolder();
            // A folder with no files already counts as completed.
            Assert.True(folder.IsCompleted);
            folder.Files.Add(FileAt(100));
            folder.Files.Add(FileAt(-1));
            Assert.True(folder.IsCompleted);
            folder.Files.Add(FileAt(50));
            Assert.False(folder.IsCompleted);
        }

        [Fact]
        public void ProgressFromVitriumIsTheMeanOfTheStepsOrTheSumOfTheirFailures()
        {
            var version = new VitriumVersionSimple();
            version.UpdateProgressFromVitrium(new Dictionary<ProcessingStep, ProcessInfo>
            {
                [ProcessingStep.Validation] = new ProcessInfo { Progress = -1, Message = "not a PDF" },
                [ProcessingStep.Protection] = new ProcessInfo { Progress = -2, Message = "no pages" }
            });
            // Both steps failed, so the progress is their sum, -1 + -2 = -3. ErrorMessage joins
            // each step's name and message, one per line.
            Assert.Equal(-3, version.Progress);
            Assert.Equal("Validation: not a PDF" + System.Environment.NewLine + "Protection: no pages", version.ErrorMessage);

            version.UpdateProgressFromVitrium(new Dictionary<ProcessingStep, ProcessInfo>
            {
                [ProcessingStep.Validation] = new ProcessInfo { Progress = 100 },
                [ProcessingStep.Protection] = new ProcessInfo { Progress = 51 }
            });
            // The mean (100 + 51) / 2 = 75.5 gives 75, so the fraction is dropped rather than
            // rounded. ErrorMessage is empty when no step fails.
            Assert.Equal(75, version.Progress);
            Assert.Equal("", version.ErrorMessage);

            version.UpdateProgressFromVitrium(new Dictionary<ProcessingStep, ProcessInfo>());
            // With no steps at all the progress is 0.
            Assert.Equal(0, version.Progress);
        }
    }
}
