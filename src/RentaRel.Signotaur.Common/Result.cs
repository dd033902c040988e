/*
 * Carries the outcome of an operation: a result counts as successful exactly when ErrorMessage is
 * null, and an optional exception and status code travel with it. Assigning Exception copies its
 * message into ErrorMessage only when no non-empty message is already set, so the constructors set
 * the message before the exception. Result<T> adds a Value for the successful case and mirrors the
 * base constructors and factories.
 */
using System;

namespace RentaRel.Signotaur.Common
{
    public class Result
    {
        private Exception? _exception;

        public Result()
        {

        }

        public Result(string? errorMessage, int? errorStatusCode)
        {
            ErrorMessage = errorMessage;
            ErrorStatusCode = errorStatusCode;
        }

        /// <summary>
        /// A message passed here wins; if it is null or empty, the exception's Message fills it in.
        /// </summary>
        public Result(string? errorMessage, Exception? ex, int? errorStatusCode)
        {
            ErrorMessage = errorMessage;
            if (ex != null)
                Exception = ex;
            ErrorStatusCode = errorStatusCode;
        }


        public bool IsSuccess => ErrorMessage == null;

        public int? ErrorStatusCode { get; set; }

        public string? ErrorMessage { get; set; }

        public Exception? Exception {
            get => _exception;
            set {
                _exception = value;
                if (string.IsNullOrEmpty(ErrorMessage))
                {
                    ErrorMessage = _exception?.Message;
                }
            }
        }

        public void Reset()
        {
            Exception = null;
        }

        /// <summary>
        /// One instance is shared by every caller, so its settable properties are common to all of
        /// them.
        /// </summary>
        public static Result Success { get; } = new Result();

        public static Result Error(string? errorMessage = null, Exception? exception = null, int? statusCode = null) => new Result(errorMessage, exception, statusCode);

    }

    public class Result<T> : Result
    {
        public Result()
        {

        }

        public Result(string? errorMessage, int? errorStatusCode)
        {
            ErrorMessage = errorMessage;
            ErrorStatusCode = errorStatusCode;
        }

        public Result(string? errorMessage, Exception? ex, int? errorStatusCode)
        {
            // Same order as the base class: the message first, so that the exception fills it in
            // only when no message is given.
            ErrorMessage = errorMessage;
            if (ex != null)
                Exception = ex;
            ErrorStatusCode = errorStatusCode;
        }

        public Result(T value)
        {
            Value = value;
        }

        public T Value { get; set; }

        public static Result<T> Success(T value) => new Result<T>(value);

        /// <summary>
        /// Hides the base Error so callers on Result&lt;T&gt; get the typed result, with Value left
        /// at default(T).
        /// </summary>
        public new static Result<T> Error(string? errorMessage = null, Exception? exception = null, int? statusCode = null) => new Result<T>(errorMessage, exception, statusCode);
    }

}
