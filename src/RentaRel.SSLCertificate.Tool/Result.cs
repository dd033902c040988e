/*
 * Carries the outcome of a tool operation: a success flag derived from an optional error message
 * and a nullable status code that doubles as the exit code. The generic subclass adds a typed
 * value. Its factories build either a successful result holding only the value, or a failure
 * result that must carry at least one error detail and defaults its exit code to UnknownError.
 */
using System;

namespace RentaRel.SSLCertificate.Tool
{
    public class Result
    {
        private Exception _exception;

        public bool Success
        {
            // Success needs no message and either no status code or one equal to the numeric value
            // of ExitCodes.Success.
            get { return ErrorMessage == null && ExitCode == ExitCodes.Success; }
        }

        public int? ErrorStatusCode { get; set; }

        public ExitCodes ExitCode
        {
            get
            {
                // ExitCode reads and writes the same ErrorStatusCode, and a null status code reads
                // back as Success.
                if (ErrorStatusCode.HasValue)
                    return (ExitCodes)ErrorStatusCode.Value;
                return ExitCodes.Success;
            }
            set { ErrorStatusCode = (int)value; }
        }

        public string ErrorMessage { get; set; }
        public Exception Exception
        {
            set
            {
                _exception = value;
                // Assigning an exception also overwrites ErrorMessage with that exception's
                // message.
                ErrorMessage = _exception?.Message;
            }
        }
    }

    public sealed class Result<T> : Result
    {
        public static Result<T> SuccessfulResult(T value)
        {
            return new Result<T>
            {
                Value = value
            };
        }

        public static Result<T> FailureResult
        (
            System.Exception exception = null,
            string errorMessage = null,
            int? errorStatusCode = null,
            ExitCodes? exitCode = null
        )
        {
            if
            (
                !errorStatusCode.HasValue
                && exception == null
                && errorMessage == null
                && !errorStatusCode.HasValue
                && !exitCode.HasValue)
            {
                throw new ArgumentException("At least one of the parameters must be set.");
            }

            Result<T> result = new Result<T>
            {
                Exception = exception,
                ErrorMessage = errorMessage ?? exception?.Message,
                ErrorStatusCode = errorStatusCode
            };

            // An explicit exitCode replaces any errorStatusCode passed alongside it.
            if (exitCode.HasValue)
            {
                result.ExitCode = exitCode.Value;
            }
            else
            {
                // When only an exception or message was given, the code would read as Success, so
                // it becomes UnknownError.
                if(!errorStatusCode.HasValue)
                    result.ExitCode = ExitCodes.UnknownError;
            }

            return result;
        }

        public T Value { get; set; }
    } 
}
