// Stand-in for the Simple MAPI wrapper Win32Mapi: only the members RobotControl uses.
// There is no MAPI mail client here, so sending always fails and says why.
using System;

namespace Win32Mapi
{
    /// <summary>Collects recipients and attachments for one mail and hands it to the mail client.</summary>
    public class SimpleMapi
    {
        public enum RETURN_VALUE
        {
            SUCCESS,
            FAILURE,
        }

        public RETURN_VALUE ErrorValue { get; private set; } = RETURN_VALUE.SUCCESS;

        /// <param name="name">The name shown for the recipient.</param>
        /// <param name="address">The mail address.</param>
        /// <param name="copy">True for a copy (Cc) recipient.</param>
        public void AddRecipient(string name, string address, bool copy)
        {
            if (string.IsNullOrEmpty(address))
            {
                throw new ArgumentException("A recipient needs an address.", nameof(address));
            }
        }

        public void Attach(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("An attachment needs a file path.", nameof(path));
            }
        }

        /// <summary>Fails: there is no mail client. ErrorValue and Error() tell so.</summary>
        /// <param name="showDialog">True to let the user edit the mail before it is sent.</param>
        /// <returns>Whether the mail was handed over: always false.</returns>
        public bool Send(string subject, string body, bool showDialog)
        {
            this.ErrorValue = RETURN_VALUE.FAILURE;
            return false;
        }

        /// <summary>Describes ErrorValue.</summary>
        public string Error()
        {
            return this.ErrorValue == RETURN_VALUE.SUCCESS
                ? "No error."
                : "No MAPI mail client is available on this machine.";
        }
    }
}
