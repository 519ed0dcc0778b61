using System;

namespace RobotControl.Hardware {
    /// <summary>
    /// The "base" exception for the upload exceptions.
    /// Note: further details are optional, so it's possible one or more properties are null.
    /// </summary>
    public abstract class UploadException : Exception {
        /// <summary>
        /// Create a new "UploadException".
        /// </summary>
        /// <param name="source">The source filename.</param>
        /// <param name="target">The target filename.</param>
        /// <param name="message">The error message.</param>
        public UploadException(string source, string target, string message)
            : base(message) {
            this.SourceFile = source;
            this.TargetFile = target;
        }

        /// <summary>
        /// The source file that should be uploaded.
        /// </summary>
        public string SourceFile { get; private set; }

        /// <summary>
        /// The target file, where to save the filename.
        /// </summary>
        public string TargetFile { get; private set; }
    }

    /// <summary>
    /// Contains the details about an uploading error where the "sourceFile" is not valid.
    /// </summary>
    public class UploadInvalidSourceFileName : UploadException {
        /// <summary>
        /// Create a new UploadInvalidSourceFileName exception.
        /// </summary>
        /// <param name="sourceFile">The "source file" with the invalid name.</param>
        /// <param name="targetFile">The target file.</param>
        public UploadInvalidSourceFileName(string sourceFile, string targetFile)
            : base(sourceFile, targetFile, App.LoadString("CYVIRELException_Up_InvalidSourceFilename", sourceFile ?? "")) {
        }
    }


    /// <summary>
    /// Contains the details about an uploading error where the "targetFile" is not valid.
    /// </summary>
    public class UploadInvalidTargetFileName : UploadException {
        /// <summary>
        /// Create a new UploadInvalidTargetFileName exception.
        /// </summary>
        /// <param name="sourceFile">The "source file".</param>
        /// <param name="targetFile">The target file with the invalid name.</param>
        public UploadInvalidTargetFileName(string sourceFile, string targetFile)
            : base(sourceFile, targetFile, App.LoadString("CYVIRELException_Up_InvalidTargetFilename", targetFile ?? "")) {
        }
    }

    /// <summary>
    /// Contains the details when an error where the sourceFile does not exists.
    /// </summary>
    public class UploadSourceDoesNotExistException : UploadException {
        /// <summary>
        /// Create a new UploadSourceDoesNotExistException exception.
        /// </summary>
        /// <param name="sourceFile">The "source file" which has not been found.</param>
        /// <param name="targetFile">The target file.</param>
        public UploadSourceDoesNotExistException(string sourceFile, string targetFile)
            : base(sourceFile, targetFile, App.LoadString("CYVIRELException_Up_SourceNotExist", sourceFile ?? "")) {
        }
    }
}
