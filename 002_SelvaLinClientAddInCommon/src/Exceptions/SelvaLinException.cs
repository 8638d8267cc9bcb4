/*
 * Exception carrying a typed ErrorCode, a raw integer code and retry hints. It can be built from
 * an ErrorCode alone, from an ErrorCode with a message, or from an OPResponse. Only the response
 * constructor sets Retryable and RetryPolicy, so the other two leave them false and unset.
 */
using SelvaLin.Client.AddIn.Common.Models.Responses;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using System;

namespace SelvaLin.Client.AddIn.Common.Exceptions
{
    public class SelvaLinException : Exception
    {
        /// <summary>
        /// Raw numeric code; for a response it may be a value that ErrorCode does not define.
        /// </summary>
        private readonly int code;
        private readonly ErrorCode errCode;
        private readonly bool retryable;
        private RetryPolicy retryPolicy;

        public SelvaLinException(ErrorCode code, string message) : base(message)
        {
            errCode = code;
            this.code = (int)errCode;
        }

        public SelvaLinException(ErrorCode code)
        {
            errCode = code;
            this.code = (int)errCode;
        }

        /// <summary>
        /// A null response throws ArgumentNullException before the base constructor reads Message.
        /// </summary>
        public SelvaLinException(OPResponse response) : base((response ?? throw new ArgumentNullException(nameof(response))).Message)
        {
            code = response.ErrorCode;
            // For example, response code 9999, if undefined, makes Code return Unknown while the
            // raw field keeps 9999.
            if(Enum.IsDefined(typeof(ErrorCode), code))
            {
                errCode = (ErrorCode)code;
            }
            else
            {
                errCode = ErrorCode.Unknown;
            }
            retryable = response.Retry;
            retryPolicy = response.RetryPolicy;
        }

        public ErrorCode Code
        {
            get
            {
                return errCode;
            }
        }

        public bool Retryable
        {
            get
            {
                return retryable;
            }
        }

        public RetryPolicy RetryPolicy
        {
            get
            {
                return retryPolicy;
            }
        }
    }
}
