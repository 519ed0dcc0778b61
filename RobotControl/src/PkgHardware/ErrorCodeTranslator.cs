/*
 * Turns the short status and error codes reported by the robot hardware into readable, localised
 * text. TranslateErrorByLocale is the entry point. It first calls the private
 * TranslateShortToLongError, which expands abbreviations into fixed English phrases, puts each
 * part on its own line and trims the result. It then swaps each of those English phrases for the
 * text App.LoadString returns for a resource key. Both passes are chains of case-sensitive
 * String.Replace calls, each working on the output of the one before, so the order of the calls
 * decides the result. For the Fairino protocol both passes handle extra phrases, and the second
 * pass also turns the first FRERR code token into a fault text.
 */
using System;
using System.Text.RegularExpressions;
using static RobotControl.Kinematic.RobotMaster;

namespace RobotControl.PkgHardware
{
    /// <summary>
    /// Keeps no state of its own: every call works only on the code string and protocol it is
    /// given, plus the resource lookups through App.LoadString.
    /// </summary>
    internal static class ErrorCodeTranslator
    {
        /// <summary>
        /// Returns the English long form of a code; shortErrorCode must not be null, since Replace
        /// is called on it directly. Worked example: "Status: MNE - ENC" becomes "Status:
        /// MNE\nENC", then "MNE\nENC" once the label is removed, then "Motors not enabled\nENC",
        /// and finally "Motors not enabled\nEncoder error". Text this pass does not recognise
        /// passes through unchanged, apart from separators, the label and trimming.
        /// </summary>
        private static string TranslateShortToLongError(string shortErrorCode, HardwareProtocolType hardwareProtocol)
        {
            string latestHWErrorMessage = shortErrorCode;
            // Splits combined statuses so each part shows on its own line. It runs before the
            // label removals so that a label left alone on its line can be removed together with
            // its line break.
            latestHWErrorMessage = latestHWErrorMessage.Replace(" - ", "\n");
            // Removes a "Status: " label together with the line break that follows it, so a text
            // that has become "Status: \nMNE" starts directly with "MNE". The next call then
            // removes any remaining "Status: " prefix.
            latestHWErrorMessage = latestHWErrorMessage.Replace("Status: \n", "");
            latestHWErrorMessage = latestHWErrorMessage.Replace("Status: ", "");
            latestHWErrorMessage = latestHWErrorMessage.Replace("NoError", "No error");
            // The spelling variants that contain an underscore must be normalised before the
            // general underscore replacement below. Otherwise "Not_Connected" would become
            // "Not\nConnected" and never match "Not connected".
            latestHWErrorMessage = latestHWErrorMessage.Replace("No_Error", "No error");
            latestHWErrorMessage = latestHWErrorMessage.Replace("no error", "No error");
            latestHWErrorMessage = latestHWErrorMessage.Replace("Not_Connected", "Not connected");
            latestHWErrorMessage = latestHWErrorMessage.Replace("NotConnected", "Not connected");
            latestHWErrorMessage = latestHWErrorMessage.Replace("Ctrl Running", "Ctrl running");
            latestHWErrorMessage = latestHWErrorMessage.Replace("Remote_disconnected", "Remote disconnected");
            // Every underscore still left now counts as a separator between parts. For example,
            // "MNE_ENC" becomes "MNE\nENC", and each half is then expanded on its own line.
            latestHWErrorMessage = latestHWErrorMessage.Replace("_", "\n");
            // Each code is handled in two steps: the abbreviation becomes an intermediate phrase,
            // which the next call turns into the final wording. A code sent either as the
            // abbreviation or already spelled out therefore ends as the same text, e.g. "MNE" and
            // "motor not enabled" both become "Motors not enabled".
            latestHWErrorMessage = latestHWErrorMessage.Replace("MNE", "motor not enabled");
            latestHWErrorMessage = latestHWErrorMessage.Replace("motor not enabled", "Motors not enabled");
            // Like every Replace here, this matches the exact upper-case letters anywhere in the
            // text, including inside longer tokens, not only as a whole word.
            latestHWErrorMessage = latestHWErrorMessage.Replace("COM", "comm watch dog");
            latestHWErrorMessage = latestHWErrorMessage.Replace("comm watch dog", "Comm. watchdog");
            latestHWErrorMessage = latestHWErrorMessage.Replace("BOWD", "brown out or watch dog");
            latestHWErrorMessage = latestHWErrorMessage.Replace("brown out or watch dog", "Brown out/Watchdog");
            // VLAG has to be expanded before the LAG replacement below. The other way round,
            // "VLAG" would become "Vposition lag". After these two steps "Velocity lag" holds no
            // upper-case "LAG", so the LAG replacement leaves it alone.
            latestHWErrorMessage = latestHWErrorMessage.Replace("VLAG", "velLag");
            latestHWErrorMessage = latestHWErrorMessage.Replace("velLag", "Velocity lag");
            latestHWErrorMessage = latestHWErrorMessage.Replace("LAG", "position lag");
            latestHWErrorMessage = latestHWErrorMessage.Replace("position lag", "Position lag");
            latestHWErrorMessage = latestHWErrorMessage.Replace("ENC", "encoder error");
            latestHWErrorMessage = latestHWErrorMessage.Replace("encoder error", "Encoder error");
            // Both the abbreviation "OC" and the spelled-out "over current" end in the same final
            // word "Overcurrent".
            latestHWErrorMessage = latestHWErrorMessage.Replace("OC", "Overcurrent");
            latestHWErrorMessage = latestHWErrorMessage.Replace("over current", "Overcurrent");
            latestHWErrorMessage = latestHWErrorMessage.Replace("TEMP", "Overtemperature");
            // BUS goes straight to "Bus dead"; the next call also fixes the spelled-out lower-case
            // form.
            latestHWErrorMessage = latestHWErrorMessage.Replace("BUS", "Bus dead");
            latestHWErrorMessage = latestHWErrorMessage.Replace("bus dead", "Bus dead");
            // Runs after the BUS replacement. The "dead" in "Bus dead" is lower-case, so the DEAD
            // match does not touch it; only a separate DEAD code becomes "Module dead".
            latestHWErrorMessage = latestHWErrorMessage.Replace("DEAD", "module dead");
            latestHWErrorMessage = latestHWErrorMessage.Replace("module dead", "Module dead");

            // These four codes go directly to their final wording, with no intermediate phrase.
            latestHWErrorMessage = latestHWErrorMessage.Replace("ESTOP", "E-Stop");
            latestHWErrorMessage = latestHWErrorMessage.Replace("NOTREADY", "Not ready");
            latestHWErrorMessage = latestHWErrorMessage.Replace("GEN", "General error");
            latestHWErrorMessage = latestHWErrorMessage.Replace("NotLicensed", "not licensed");

            // Collapses the empty lines left where two separators met, e.g. "MNE - _ENC" gives
            // "MNE\n\nENC" and then "MNE\nENC". It is a single pass, so a run of three line breaks
            // leaves two.
            latestHWErrorMessage = latestHWErrorMessage.Replace("\n\n", "\n");

            // Fairino-only phrases, applied after the general ones so they see the already
            // expanded text. They have no second step, and the EXTERR and SERVOERR phrases end
            // with a space.
            if (hardwareProtocol == HardwareProtocolType.Fairino)
            {
                latestHWErrorMessage = latestHWErrorMessage.Replace("CONNECTING", "Connecting...");
                latestHWErrorMessage = latestHWErrorMessage.Replace("RNE", "robot not enabled");
                latestHWErrorMessage = latestHWErrorMessage.Replace("SNE", "servo mode not enabled");
                latestHWErrorMessage = latestHWErrorMessage.Replace("Dragged", "being dragged");
                latestHWErrorMessage = latestHWErrorMessage.Replace("RESTART", "control box restart required");
                latestHWErrorMessage = latestHWErrorMessage.Replace("EXTERR", "external axis error ");
                latestHWErrorMessage = latestHWErrorMessage.Replace("SERVOERR", "servo axis error ");
                latestHWErrorMessage = latestHWErrorMessage.Replace("JOINTLIMIT", "joint limit reached");
                latestHWErrorMessage = latestHWErrorMessage.Replace("SINGULARITY", "singularity");
            }
            // Trim works only at the two ends: spaces, line breaks and carriage returns left by a
            // removed label, a trailing separator or the trailing space of a Fairino phrase are
            // dropped there. Line breaks between parts stay.
            char[] charsToTrim = { ' ', '\n', '\r' };
            latestHWErrorMessage = latestHWErrorMessage.Trim(charsToTrim);
            
            return latestHWErrorMessage;
        }

        /// <summary>
        /// Returns the text shown to the user. It first expands the code, then replaces each known
        /// English phrase with its localised resource text. For example, "ENC" on any protocol
        /// becomes "Encoder error" and then the text of "KinstateEncoderError". Phrases with no
        /// entry here stay in English.
        /// </summary>
        public static string TranslateErrorByLocale(string shortErrorCode, HardwareProtocolType hardwareProtocol)
        {
            string latestHWErrorMessage = TranslateShortToLongError(shortErrorCode, hardwareProtocol);

            // Each English phrase searched for here must match exactly what the first pass
            // produces. Changing the wording in one pass but not the other leaves the English text
            // on screen.
            latestHWErrorMessage = latestHWErrorMessage.Replace("No error", App.LoadString("KinstateNoError"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Not connected", App.LoadString("KinstateNotConnected"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Ctrl running", App.LoadString("KinstateCtrlRunning"));
            // Repeats the two-step handling of the disconnected state from the first pass before
            // localising it.
            latestHWErrorMessage = latestHWErrorMessage.Replace("Remote_disconnected", "Remote disconnected");
            latestHWErrorMessage = latestHWErrorMessage.Replace("Remote disconnected", App.LoadString("KinstateRemoteDisconnected"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Motors not enabled", App.LoadString("KinstateMotorNotEnabled"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Comm. watchdog", App.LoadString("KinstateCommWatchdog"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Brown out/Watchdog", App.LoadString("KinstateBrownOut"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Velocity lag", App.LoadString("KinstateVelLag"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Position lag", App.LoadString("KinstatePosLag"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Encoder error", App.LoadString("KinstateEncoderError"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Overcurrent", App.LoadString("KinstateOvercurrent"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Overtemperature", App.LoadString("KinstateOvertemperature"));
            // The first pass never produces "CAN error" or "Homing", so these two are localised
            // only when the hardware text already contains them in exactly this form.
            latestHWErrorMessage = latestHWErrorMessage.Replace("CAN error", App.LoadString("KinstateCanError"));

            latestHWErrorMessage = latestHWErrorMessage.Replace("Bus dead", App.LoadString("KinstateBusDead"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Module dead", App.LoadString("KinstateModuleDead"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Homing", App.LoadString("KinStateHoming"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("Not ready", App.LoadString("KinStateNotReady"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("E-Stop", App.LoadString("KinStateEStop"));
            latestHWErrorMessage = latestHWErrorMessage.Replace("General error", App.LoadString("KinStateGeneralError"));
            // Matches the lower-case "not licensed" that the first pass makes from "NotLicensed".
            latestHWErrorMessage = latestHWErrorMessage.Replace("not licensed", App.LoadString("RobotMasterErrNotLicensed"));

            // Localises the Fairino phrases from the first pass. "Fairino error" and "general
            // error" are matched here as well, though the first pass does not produce them.
            if (hardwareProtocol == HardwareProtocolType.Fairino)
            {
                latestHWErrorMessage = latestHWErrorMessage.Replace("Connecting...", App.LoadString("FairinoErr_Connecting"));
                latestHWErrorMessage = latestHWErrorMessage.Replace("Fairino error", App.LoadString("FairinoErr"));
                latestHWErrorMessage = latestHWErrorMessage.Replace("robot not enabled", App.LoadString("FairinoErr_RNE"));
                latestHWErrorMessage = latestHWErrorMessage.Replace("servo mode not enabled", App.LoadString("FairinoErr_SNE"));
                latestHWErrorMessage = latestHWErrorMessage.Replace("being dragged", App.LoadString("FairinoErr_DRAGGED"));
                // Matched without the trailing space the first pass adds. Where the phrase is not
                // at the end of the text, that space stays after the localised text.
                latestHWErrorMessage = latestHWErrorMessage.Replace("external axis error", App.LoadString("FairinoErr_EXTERR"));
                latestHWErrorMessage = latestHWErrorMessage.Replace("servo axis error", App.LoadString("FairinoErr_SERVOERR"));
                latestHWErrorMessage = latestHWErrorMessage.Replace("general error", App.LoadString("FairinoErr_GENERR"));
                latestHWErrorMessage = latestHWErrorMessage.Replace("singularity", App.LoadString("FairinoErr_Singularity"));

                // Only the first FRERR token is handled, written as two digit groups joined by a
                // dot: "FRERR9.3" gives the groups "9" and "3". Any later FRERR tokens remain in
                // the text as they are.
                Match match = Regex.Match(latestHWErrorMessage, @"FRERR(\d+)\.(\d+)");
                if (match.Success)
                {
                    // The position and length of the token are kept so the fault text can replace
                    // exactly that token, leaving the surrounding lines in place.
                    int index = match.Index;
                    int length = match.Length;
                    // Stays null until a switch below finds a known code and sub-code pair.
                    string faultType = null;

                    // If either group overflows an int, e.g. eleven digits, TryParse fails and the
                    // token is left unchanged. Leading zeros parse away, so "FRERR01.02" is
                    // treated as 1.2.
                    if (int.TryParse(match.Groups[1].Value, out int code) && int.TryParse(match.Groups[2].Value, out int subCode))
                    {
                        // The code picks a group and the sub-code picks an entry. Resource keys
                        // follow the pattern "Fairino_Err_<code>.<subCode>", with a few exceptions
                        // that reuse general texts.
                        if (code == 1)
                        {
                            // Sub-codes with no case, e.g. 16, 32 or 39 to 48, leave faultType
                            // null and end with the generic text built further below.
                            switch (subCode)
                            {
                                case 1:
                                    faultType = App.LoadString("Fairino_Err_1.1");
                                    break;
                                case 2:
                                    faultType = App.LoadString("Fairino_Err_1.2");
                                    break;
                                case 3:
                                    faultType = App.LoadString("Fairino_Err_1.3");
                                    break;
                                case 4:
                                    faultType = App.LoadString("Fairino_Err_1.4");
                                    break;
                                case 5:
                                    faultType = App.LoadString("Fairino_Err_1.5");
                                    break;
                                case 6:
                                    faultType = App.LoadString("Fairino_Err_1.6");
                                    break;
                                case 7:
                                    faultType = App.LoadString("Fairino_Err_1.7");
                                    break;
                                case 8:
                                    faultType = App.LoadString("Fairino_Err_1.8");
                                    break;
                                case 9:
                                    faultType = App.LoadString("Fairino_Err_1.9");
                                    break;
                                case 10:
                                    faultType = App.LoadString("Fairino_Err_1.10");
                                    break;
                                case 11:
                                    faultType = App.LoadString("Fairino_Err_1.11");
                                    break;
                                case 12:
                                    faultType = App.LoadString("Fairino_Err_1.12");
                                    break;
                                case 13:
                                    faultType = App.LoadString("Fairino_Err_1.13");
                                    break;
                                case 14:
                                    faultType = App.LoadString("Fairino_Err_1.14");
                                    break;
                                case 15:
                                    faultType = App.LoadString("Fairino_Err_1.15");
                                    break;
                                case 17:
                                    faultType = App.LoadString("Fairino_Err_1.17");
                                    break;
                                case 18:
                                    faultType = App.LoadString("Fairino_Err_1.18");
                                    break;
                                case 19:
                                    faultType = App.LoadString("Fairino_Err_1.19");
                                    break;
                                case 20:
                                    faultType = App.LoadString("Fairino_Err_1.20");
                                    break;
                                case 21:
                                    faultType = App.LoadString("Fairino_Err_1.21");
                                    break;
                                case 22:
                                    faultType = App.LoadString("Fairino_Err_1.22");
                                    break;
                                case 23:
                                    faultType = App.LoadString("Fairino_Err_1.23");
                                    break;
                                case 24:
                                    faultType = App.LoadString("Fairino_Err_1.24");
                                    break;
                                case 25:
                                    faultType = App.LoadString("Fairino_Err_1.25");
                                    break;
                                case 26:
                                    faultType = App.LoadString("Fairino_Err_1.26");
                                    break;
                                case 27:
                                    faultType = App.LoadString("Fairino_Err_1.27");
                                    break;
                                case 28:
                                    faultType = App.LoadString("Fairino_Err_1.28");
                                    break;
                                case 29:
                                    faultType = App.LoadString("Fairino_Err_1.29");
                                    break;
                                case 30:
                                    faultType = App.LoadString("Fairino_Err_1.30");
                                    break;
                                case 31:
                                    faultType = App.LoadString("Fairino_Err_1.31");
                                    break;
                                case 33:
                                    faultType = App.LoadString("Fairino_Err_1.33");
                                    break;
                                case 34:
                                    faultType = App.LoadString("Fairino_Err_1.34");
                                    break;
                                case 35:
                                    faultType = App.LoadString("Fairino_Err_1.35");
                                    break;
                                case 36:
                                    faultType = App.LoadString("Fairino_Err_1.36");
                                    break;
                                case 37:
                                    faultType = App.LoadString("Fairino_Err_1.37");
                                    break;
                                case 38:
                                    faultType = App.LoadString("Fairino_Err_1.38");
                                    break;
                                case 49:
                                    faultType = App.LoadString("Fairino_Err_1.49");
                                    break;
                                case 50:
                                    faultType = App.LoadString("Fairino_Err_1.50");
                                    break;
                                case 51:
                                    faultType = App.LoadString("Fairino_Err_1.51");
                                    break;
                                case 52:
                                    faultType = App.LoadString("Fairino_Err_1.52");
                                    break;
                                case 53:
                                    faultType = App.LoadString("Fairino_Err_1.53");
                                    break;
                                case 54:
                                    faultType = App.LoadString("Fairino_Err_1.54");
                                    break;
                                case 55:
                                    faultType = App.LoadString("Fairino_Err_1.55");
                                    break;
                                case 56:
                                    faultType = App.LoadString("Fairino_Err_1.56");
                                    break;
                                case 65:
                                    faultType = App.LoadString("Fairino_Err_1.65");
                                    break;
                                case 66:
                                    faultType = App.LoadString("Fairino_Err_1.66");
                                    break;
                                case 81:
                                    faultType = App.LoadString("Fairino_Err_1.81");
                                    break;
                                case 82:
                                    faultType = App.LoadString("Fairino_Err_1.82");
                                    break;
                                case 83:
                                    faultType = App.LoadString("Fairino_Err_1.83");
                                    break;
                                case 84:
                                    faultType = App.LoadString("Fairino_Err_1.84");
                                    break;
                                case 97:
                                    faultType = App.LoadString("Fairino_Err_1.97");
                                    break;
                                case 113:
                                    faultType = App.LoadString("Fairino_Err_1.113");
                                    break;
                                case 114:
                                    faultType = App.LoadString("Fairino_Err_1.114");
                                    break;
                                case 115:
                                    faultType = App.LoadString("Fairino_Err_1.115");
                                    break;
                                case 116:
                                    faultType = App.LoadString("Fairino_Err_1.116");
                                    break;
                                case 117:
                                    faultType = App.LoadString("Fairino_Err_1.117");
                                    break;
                                case 118:
                                    faultType = App.LoadString("Fairino_Err_1.118");
                                    break;
                                case 119:
                                    faultType = App.LoadString("Fairino_Err_1.119");
                                    break;
                                case 120:
                                    faultType = App.LoadString("Fairino_Err_1.120");
                                    break;
                                case 121:
                                    faultType = App.LoadString("Fairino_Err_1.121");
                                    break;
                                case 122:
                                    faultType = App.LoadString("Fairino_Err_1.122");
                                    break;
                                case 123:
                                    faultType = App.LoadString("Fairino_Err_1.123");
                                    break;
                                case 129:
                                    faultType = App.LoadString("Fairino_Err_1.129");
                                    break;
                                case 130:
                                    faultType = App.LoadString("Fairino_Err_1.130");
                                    break;
                                case 147:
                                    faultType = App.LoadString("Fairino_Err_1.147");
                                    break;
                                case 148:
                                    faultType = App.LoadString("Fairino_Err_1.148");
                                    break;
                                case 149:
                                    // Sub-code 149 reuses the general not-connected text instead
                                    // of a key of its own.
                                    faultType = App.LoadString("KinstateNotConnected");
                                    break;
                            }
                        }
                        else if (code == 2)
                        {
                            // Codes 2 and 3 each know sub-codes 1 to 6.
                            switch (subCode)
                            {
                                case 1:
                                    faultType = App.LoadString("Fairino_Err_2.1");
                                    break;
                                case 2:
                                    faultType = App.LoadString("Fairino_Err_2.2");
                                    break;
                                case 3:
                                    faultType = App.LoadString("Fairino_Err_2.3");
                                    break;
                                case 4:
                                    faultType = App.LoadString("Fairino_Err_2.4");
                                    break;
                                case 5:
                                    faultType = App.LoadString("Fairino_Err_2.5");
                                    break;
                                case 6:
                                    faultType = App.LoadString("Fairino_Err_2.6");
                                    break;
                            }
                        }
                        else if (code == 3)
                        {
                            switch (subCode)
                            {
                                case 1:
                                    faultType = App.LoadString("Fairino_Err_3.1");
                                    break;
                                case 2:
                                    faultType = App.LoadString("Fairino_Err_3.2");
                                    break;
                                case 3:
                                    faultType = App.LoadString("Fairino_Err_3.3");
                                    break;
                                case 4:
                                    faultType = App.LoadString("Fairino_Err_3.4");
                                    break;
                                case 5:
                                    faultType = App.LoadString("Fairino_Err_3.5");
                                    break;
                                case 6:
                                    faultType = App.LoadString("Fairino_Err_3.6");
                                    break;
                            }
                        }
                        else if (code == 4) // controller voltage
                        {
                            // Sub-codes 1 to 7 are known; any other falls to the generic text.
                            switch (subCode)
                            {
                                case 1:
                                    faultType = App.LoadString("Fairino_Err_4.1");
                                    break;
                                case 2:
                                    faultType = App.LoadString("Fairino_Err_4.2");
                                    break;
                                case 3:
                                    faultType = App.LoadString("Fairino_Err_4.3");
                                    break;
                                case 4:
                                    faultType = App.LoadString("Fairino_Err_4.4");
                                    break;
                                case 5:
                                    faultType = App.LoadString("Fairino_Err_4.5");
                                    break;
                                case 6:
                                    faultType = App.LoadString("Fairino_Err_4.6");
                                    break;
                                case 7:
                                    faultType = App.LoadString("Fairino_Err_4.7");
                                    break;
                            }
                        }
                        else if (code == 5)
                        {
                            // Code 5 knows only sub-code 1, which reuses the same E-Stop text as
                            // the general E-Stop phrase.
                            if (subCode == 1)
                                faultType = App.LoadString("KinStateEStop");
                        }
                        else if (code == 6)
                        {
                            // Sub-codes 1 to 6 get their own keys, but the check after this switch
                            // replaces one of them.
                            switch (subCode)
                            {
                                case 1:
                                    faultType = App.LoadString("Fairino_Err_6.1");
                                    break;
                                case 2:
                                    faultType = App.LoadString("Fairino_Err_6.2");
                                    break;
                                case 3:
                                    faultType = App.LoadString("Fairino_Err_6.3");
                                    break;
                                case 4:
                                    faultType = App.LoadString("Fairino_Err_6.4");
                                    break;
                                case 5:
                                    faultType = App.LoadString("Fairino_Err_6.5");
                                    break;
                                case 6:
                                    faultType = App.LoadString("Fairino_Err_6.6");
                                    break;
                            }

                            // This check runs after the switch, so for "FRERR6.2" the
                            // FairinoErr_RESTART text replaces the Fairino_Err_6.2 text the switch
                            // chose.
                            if (subCode == 2)
                                faultType = App.LoadString("FairinoErr_RESTART");
                        }
                        else if (code == 7) // DIO
                        {
                            // Sub-codes 1 to 14 have keys; one of them is overridden by the check
                            // after the switch.
                            switch (subCode)
                            {
                                case 1:
                                    faultType = App.LoadString("Fairino_Err_7.1");
                                    break;
                                case 2:
                                    faultType = App.LoadString("Fairino_Err_7.2");
                                    break;
                                case 3:
                                    faultType = App.LoadString("Fairino_Err_7.3");
                                    break;
                                case 4:
                                    faultType = App.LoadString("Fairino_Err_7.4");
                                    break;
                                case 5:
                                    faultType = App.LoadString("Fairino_Err_7.5");
                                    break;
                                case 6:
                                    faultType = App.LoadString("Fairino_Err_7.6");
                                    break;
                                case 7:
                                    faultType = App.LoadString("Fairino_Err_7.7");
                                    break;
                                case 8:
                                    faultType = App.LoadString("Fairino_Err_7.8");
                                    break;
                                case 9:
                                    faultType = App.LoadString("Fairino_Err_7.9");
                                    break;
                                case 10:
                                    faultType = App.LoadString("Fairino_Err_7.10");
                                    break;
                                case 11:
                                    faultType = App.LoadString("Fairino_Err_7.11");
                                    break;
                                case 12:
                                    faultType = App.LoadString("Fairino_Err_7.12");
                                    break;
                                case 13:
                                    faultType = App.LoadString("Fairino_Err_7.13");
                                    break;
                                case 14:
                                    faultType = App.LoadString("Fairino_Err_7.14");
                                    break;
                            }

                            // Runs after the switch, so "FRERR7.7" shows the
                            // FairinoErr_DIOFuncError text instead of Fairino_Err_7.7.
                            if (subCode == 7)
                                faultType = App.LoadString("FairinoErr_DIOFuncError");
                        }
                        else if (code == 8)
                        {
                            // Code 8 knows only sub-code 1.
                            if (subCode == 1)
                                faultType = App.LoadString("Fairino_Err_8.1");
                        }
                        else if (code == 9) // Collision
                        {
                            // Sub-codes 1 to 14 have their own keys.
                            switch (subCode)
                            {
                                case 1:
                                    faultType = App.LoadString("Fairino_Err_9.1");
                                    break;
                                case 2:
                                    faultType = App.LoadString("Fairino_Err_9.2");
                                    break;
                                case 3:
                                    faultType = App.LoadString("Fairino_Err_9.3");
                                    break;
                                case 4:
                                    faultType = App.LoadString("Fairino_Err_9.4");
                                    break;
                                case 5:
                                    faultType = App.LoadString("Fairino_Err_9.5");
                                    break;
                                case 6:
                                    faultType = App.LoadString("Fairino_Err_9.6");
                                    break;
                                case 7:
                                    faultType = App.LoadString("Fairino_Err_9.7");
                                    break;
                                case 8:
                                    faultType = App.LoadString("Fairino_Err_9.8");
                                    break;
                                case 9:
                                    faultType = App.LoadString("Fairino_Err_9.9");
                                    break;
                                case 10:
                                    faultType = App.LoadString("Fairino_Err_9.10");
                                    break;
                                case 11:
                                    faultType = App.LoadString("Fairino_Err_9.11");
                                    break;
                                case 12:
                                    faultType = App.LoadString("Fairino_Err_9.12");
                                    break;
                                case 13:
                                    faultType = App.LoadString("Fairino_Err_9.13");
                                    break;
                                case 14:
                                    faultType = App.LoadString("Fairino_Err_9.14");
                                    break;
                            }
                        }
                        else if (code == 10)
                        {
                            // Code 10 knows only sub-code 1, which reuses the singularity text
                            // also used for the "singularity" phrase above.
                            if(subCode == 1)
                                faultType = App.LoadString("FairinoErr_Singularity");
                        }
                        else if (code == 11)
                        {
                            // Code 11 knows sub-codes 1 to 6, and code 12 below knows 1 to 4.
                            switch (subCode)
                            {
                                case 1:
                                    faultType = App.LoadString("Fairino_Err_11.1");
                                    break;
                                case 2:
                                    faultType = App.LoadString("Fairino_Err_11.2");
                                    break;
                                case 3:
                                    faultType = App.LoadString("Fairino_Err_11.3");
                                    break;
                                case 4:
                                    faultType = App.LoadString("Fairino_Err_11.4");
                                    break;
                                case 5:
                                    faultType = App.LoadString("Fairino_Err_11.5");
                                    break;
                                case 6:
                                    faultType = App.LoadString("Fairino_Err_11.6");
                                    break;
                            }
                        }
                        else if (code == 12)
                        {
                            switch (subCode)
                            {
                                case 1:
                                    faultType = App.LoadString("Fairino_Err_12.1");
                                    break;
                                case 2:
                                    faultType = App.LoadString("Fairino_Err_12.2");
                                    break;
                                case 3:
                                    faultType = App.LoadString("Fairino_Err_12.3");
                                    break;
                                case 4:
                                    faultType = App.LoadString("Fairino_Err_12.4");
                                    break;
                            }
                        }
                        else if (code == 13)
                        {
                            // Code 13 knows sub-codes 1 to 17.
                            switch (subCode)
                            {
                                case 1:
                                    faultType = App.LoadString("Fairino_Err_13.1");
                                    break;
                                case 2:
                                    faultType = App.LoadString("Fairino_Err_13.2");
                                    break;
                                case 3:
                                    faultType = App.LoadString("Fairino_Err_13.3");
                                    break;
                                case 4:
                                    faultType = App.LoadString("Fairino_Err_13.4");
                                    break;
                                case 5:
                                    faultType = App.LoadString("Fairino_Err_13.5");
                                    break;
                                case 6:
                                    faultType = App.LoadString("Fairino_Err_13.6");
                                    break;
                                case 7:
                                    faultType = App.LoadString("Fairino_Err_13.7");
                                    break;
                                case 8:
                                    faultType = App.LoadString("Fairino_Err_13.8");
                                    break;
                                case 9:
                                    faultType = App.LoadString("Fairino_Err_13.9");
                                    break;
                                case 10:
                                    faultType = App.LoadString("Fairino_Err_13.10");
                                    break;
                                case 11:
                                    faultType = App.LoadString("Fairino_Err_13.11");
                                    break;
                                case 12:
                                    faultType = App.LoadString("Fairino_Err_13.12");
                                    break;
                                case 13:
                                    faultType = App.LoadString("Fairino_Err_13.13");
                                    break;
                                case 14:
                                    faultType = App.LoadString("Fairino_Err_13.14");
                                    break;
                                case 15:
                                    faultType = App.LoadString("Fairino_Err_13.15");
                                    break;
                                case 16:
                                    faultType = App.LoadString("Fairino_Err_13.16");
                                    break;
                                case 17:
                                    faultType = App.LoadString("Fairino_Err_13.17");
                                    break;
                            }
                        }

                        // A known code with an unknown sub-code, or a code with no group at all,
                        // gets generic English text built from the parsed numbers. For example,
                        // "FRERR14.2" becomes "Fairino error 14.2", and "FRERR02.09" becomes
                        // "Fairino error 2.9".
                        if (code != 0 && string.IsNullOrEmpty(faultType))
                            faultType = "Fairino error " + code + "." + subCode;

                        // Remove and then Insert at the same index swap exactly the matched token
                        // for the fault text; everything before and after it is kept.
                        latestHWErrorMessage = latestHWErrorMessage.Remove(index, length);
                        latestHWErrorMessage = latestHWErrorMessage.Insert(index, faultType);
                    }
                }
            }

            // For other protocols, and for Fairino text without an FRERR token, the result is just
            // the localised phrases.
            return latestHWErrorMessage;
        }
    }
}
