/*
 * Builds the reply for a bridge call and renders it as a single JSON object holding class, call,
 * result and response. The static factories set only the result code and message text. ClassName
 * and MethodName are assigned by the caller before ToJSONString is used.
 */
using System.Device.Location;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Info;

namespace SynoRen.WP7.SDK.Bridge
{
    internal class EVBETIAResponse
    {
        /// <summary>
        /// These two codes are the only ones the factories assign, but Result is a plain int, so a
        /// caller can still store other values.
        /// </summary>
        internal const int ERROR = 0, RESULT_SUCCESS = 1;
        private string _className;
        private string _methodName;
        private int _result;
        private string _response;
        /// <summary>
        /// When set, Response is placed into the output unquoted, so it must already hold valid
        /// JSON text such as an object or array.
        /// </summary>
        private bool _responseIsJSON = false;

        internal string ClassName
        {
            get
            {
                return _className;
            }
            set
            {
                _className = value;
            }
        }

        internal string MethodName
        {
            get
            {
                return _methodName;
            }
            set
            {
                _methodName = value;
            }
        }

        internal int Result
        {
            get
            {
                return _result;
            }
            set
            {
                _result = value;
            }
        }

        internal string Response
        {
            get
            {
                return _response;
            }
            set
            {
                _response = value;
            }
        }

        internal bool ResponseIsJSON
        {
            get
            {
                return _responseIsJSON;
            }
            set
            {
                _responseIsJSON = value;
            }
        }

        /// <summary>
        /// The no-argument factories supply a fixed default message, so Response is never null
        /// after creation.
        /// </summary>
        internal static EVBETIAResponse ResponseWithSuccess ()
        {
            return ResponseWithSuccess ("Success.");
        }

        internal static EVBETIAResponse ResponseWithSuccess (string success)
        {
            return new EVBETIAResponse () {
                Result = RESULT_SUCCESS, Response = success
            };
        }

        internal static EVBETIAResponse ResponseWithError ()
        {
            return ResponseWithError ("An unknown error occured.");
        }

        internal static EVBETIAResponse ResponseWithError (string error)
        {
            return new EVBETIAResponse () {
                Result = ERROR, Response = error
            };
        }

        internal string ToJSONString ()
        {
            // A factory-made response with no class or method assigned gives an empty string here
            // instead of partial JSON.
            if (ClassName == null || MethodName == null || Response == null) {
                return "";
            }

            // In both branches the result code is written as a quoted string. Here a Response of
            // {"a":1} yields "response":{"a":1}.
            if (ResponseIsJSON) {
                // Doubled braces are format-string escapes that emit the literal outer braces of
                // the object.
                return string.Format ("{{\"class\":\"{0}\",\"call\":\"{1}\",\"result\":\"{2}\",\"response\":{3}}}",
                                      ClassName, MethodName, Result, Response);
            } else {
                // Result is quoted as text, and Response is written as a JSON string with its quotes,
                // backslashes and line breaks escaped, so ResponseWithSuccess() with class and call
                // set gives "result":"1","response":"Success.".
                return string.Format ("{{\"class\":\"{0}\",\"call\":\"{1}\",\"result\":\"{2}\",\"response\":{3}}}",
                                      ClassName, MethodName, Result, JSONHelper.Serialize<string> (Response));
            }
        }
    }
}
