/*
 * Maps signup error code strings to a numeric return code and an optional log message, and logs
 * that message when a code is mapped. Every instance adds itself to ERRORS in its constructor, so
 * the static field initializers and the static constructor fill the table once before first use.
 * Null or unknown codes fall back to DEFAULT_ERROR.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

///<summary>
///  Das Objekt kapselt Fehlerinformationen beim User anlegen.
///</summary>
namespace DentalShareService
{
    public class SignupError
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType!);

        /// <summary>
        /// Must stay declared above DEFAULT_ERROR and DEFAULT_EXCEPTION_ERROR. Field initializers
        /// run in textual order, and their constructors add to this dictionary, registering the
        /// keys DEFAULT and Exception.
        /// </summary>
        private static readonly IDictionary<String, SignupError> ERRORS = new Dictionary<String, SignupError>();

        // new for DS V3.0:
        private static readonly SignupError DEFAULT_ERROR = new ("DEFAULT", "SignupNewUser: unspecified error", 7);

        private static readonly SignupError DEFAULT_EXCEPTION_ERROR = new ("Exception",
            "SignupNewUser: got exception (returning 7-unspecified error): ", 7);

        static SignupError()
        {
            new SignupError("OK", null, 0);
            new SignupError("CONNECTION_ERROR", "SignupNewUser: connection error", 1);
            new SignupError("GRP_NOT_FOUND", "SignupNewUser: group not found", 2);
            new SignupError("SIGNUP_FOR_GROUP_DENIED", "SignupNewUser: signup not allowed for group", 3);
            new SignupError("LOGIN_IN_USE", "SignupNewUser: login in use", 4);
            new SignupError("WEAK_PASSWORD", "SignupNewUser: password too weak", 5);
            new SignupError("ILLEGAL_MISCELLANEOUS_DATA", "SignupNewUser: illegal data", 6);
            new SignupError("MICELLANEOUS_PROBLEMS", "SignupNewUser: unknown problem", 7);
            new SignupError("INVALID_DONGLEID", "SignupNewUser: invalid dongle id", 8);
            new SignupError("INVALID_MATCH_GRP_DONGLEID", "SignupNewUser: invalid dongle for group", 9);
            new SignupError("INVALID_UPDATECONTRACT_DONGLEID", "SignupNewUser: no valid update for dongle", 10);
            new SignupError("INVALID_LOGIN", "SignupNewUser: illegal login name", 11);
            new SignupError("INVALID_EMAIL_ADDRESS", "SignupNewUser: invalid email address", 12);

            // new/internal signup errors
            new SignupError("WebException", "SignupNewUser: got web exception (returning 1-network error): ", 1);
            new SignupError("IOException", "SignupNewUser: got io exception (returning 1-network error): ", 1);
        }

        private string errorCode;
        private string? logMessage;
        private int returnCode;

        private SignupError(string errorCode, string? logMessage, int returnCode)
        {
            this.errorCode = errorCode;
            this.logMessage = logMessage;
            this.returnCode = returnCode;
            // Dictionary.Add throws on a repeated code. That would fail the type initializer and
            // make every use of the class throw TypeInitializationException.
            ERRORS.Add(this.errorCode, this);
        }

        /// <summary>
        /// The lookup is case sensitive. For example, LOGIN_IN_USE logs its message and returns 4,
        /// OK returns 0 without logging, and a null or unknown code logs the unspecified error and
        /// returns 7.
        /// </summary>
        public static int mapAndLogError(string errorCode)
        {
            SignupError? err = DEFAULT_ERROR;
            if (errorCode != null)
            {
                if (!ERRORS.TryGetValue(errorCode, out err))
                {
                    err = DEFAULT_ERROR;
                }
            }
            if (err.logMessage != null) log.Error(err.logMessage);

            return err.returnCode;
        }

        public static int mapAndLogException(string errorCode, Exception exception)
        {
            SignupError? err = DEFAULT_ERROR;

            if (errorCode != null)
            {
                if (!ERRORS.TryGetValue(errorCode, out err))
                {
                    err =  DEFAULT_ERROR;
                }
            }
            // Appends the exception message to the log text. For example, IOException with message
            // x logs the network error text followed by x and returns 1. A null exception skips
            // logging but still returns the mapped code.
            if (err.logMessage != null && exception != null) log.Error(err.logMessage + exception.Message, exception);

            return err.returnCode;
        }
    }
}
