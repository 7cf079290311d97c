/*
 * Carries an EErrorCode. APIService copies it into the reply's code, and the exception message is
 * the code's name.
 */
using System;

namespace Star.LauncherCore
{
    /// <summary>
    /// 携带错误码返回给H5
    /// </summary>
    public class ErrorCodeException : Exception
    {
        public readonly EErrorCode errorCode;

        public ErrorCodeException(EErrorCode errorCode) : base(errorCode.ToString())
        {
            this.errorCode = errorCode;
        }
    }
}
