/*
 * Runs a validator delegate on its own thread and lets callers poll it, cancel it, or block for
 * its ValidationResult. The constructor passes itself to context.qq, stores its inputs and starts
 * the worker at once. Run stores either the result or the exception, and its finally block raises
 * completed and then calls context.qr. Cancel aborts the worker and raises completed itself, while
 * GetResult returns Canceled once canceled is set and otherwise joins the worker.
 */
using System;
using System.Threading;
namespace ZaltaVex.Licensing.v3
{
    internal sealed class AsyncValidationRequest
    {
        /// <summary>
        /// Cancel sets this, and so does any exception in Run, so GetResult reports Canceled
        /// instead of a result that was never assigned.
        /// </summary>
        private bool canceled;
        private readonly System.EventHandler completed;
        private readonly System.Threading.Thread worker;
        private readonly bw context;
        private readonly bool reportErrors;
        private readonly ᝠᝲ validator;
        private readonly object[] arguments;
        private ValidationResult result;
        private bool isCompleted;
        private System.Exception exception;
        public AsyncValidationRequest(ᝠᝲ validator, bw context, bool reportErrors, object[] arguments, System.EventHandler completed)
        {
            context.qq(this);
            this.completed = completed;
            this.context = context;
            this.reportErrors = reportErrors;
            this.validator = validator;
            this.arguments = arguments;
            // The thread starts inside the constructor, so the validator may already be running
            // before the caller gets the object back.
            worker = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
            worker.Start();
        }
        public bool  IsCompleted
        {
            get
            {
                return isCompleted;
            }
        }
        public System.Exception  Exception
        {
            get
            {
                return exception;
            }
        }
        private void Run()
        {
            try
            {
                result = validator(context, reportErrors, arguments);
                isCompleted = true;
                return;
            }
            catch (System.Exception ex)
            {
                if (reportErrors)
                {
                    // An abort that comes from Cancel is not logged, because Cancel sets canceled
                    // before it aborts; any other abort is logged at Low severity.
                    if (ex is System.Threading.ThreadAbortException)
                    {
                        if (!canceled)
                        {
                            context.qe("E_AbortedByUser", null, ex, ErrorSeverity.Low);
                        }
                    }
                    else
                    {
                        context.qe("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
                    }
                }
                exception = ex;
                canceled = true;
                isCompleted = true;
                return;
            }
            finally
            {
                // This runs on the worker thread after both success and failure.
                if (completed != null)
                {
                    completed(this, System.EventArgs.Empty);
                }
                context.qr(this);
            }
        }
        public void Cancel()
        {
            canceled = true;
            // The abort unwinds through Run's finally block, and this method then raises completed
            // as well, so handlers can run twice for one request.
            worker.Abort();
            try
            {
                isCompleted = true;
                if (completed != null)
                {
                    completed(this, System.EventArgs.Empty);
                }
            }
            catch (System.Exception ex)
            {
                if (reportErrors)
                {
                    context.qe("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
                }
            }
        }
        public ValidationResult GetResult()
        {
            if (canceled)
            {
                return ValidationResult.Canceled;
            }
            if (!isCompleted)
            {
                // Join blocks the caller until Run has exited, including its finally block.
                worker.Join();
            }
            return result;
        }
    }
}
