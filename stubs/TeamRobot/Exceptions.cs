// Replaces part of the maker's TeamRobot library (no registry serves it): non-critical exceptions and
// the exception tests the client's catch filters use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.WindowsAzure.Storage;

namespace TeamRobot
{
    /// <summary>
    /// Marks an exception whose message is meant for the user and that is not logged as a fault.
    /// </summary>
    public interface INonCriticalException
    {
    }

    public class ChillInvalidOperationException : InvalidOperationException, INonCriticalException
    {
        public ChillInvalidOperationException(string message) : base(message)
        {
        }
    }

    public class ChillFormatException : FormatException, INonCriticalException
    {
        public ChillFormatException(string message) : base(message)
        {
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The first exception that is not a wrapper (AggregateException, TargetInvocationException).
        /// </summary>
        public static Exception GetFirstReal(this Exception ex)
        {
            while (ex != null)
            {
                if (ex is AggregateException agg && agg.InnerExceptions.Count > 0)
                {
                    ex = agg.InnerExceptions[0];
                }
                else if (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                else
                {
                    return ex;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches the whole tree of wrapped and inner exceptions, depth first, for a T.
        /// </summary>
        public static T GetFirstRealOfType<T>(this Exception ex) where T : Exception
        {
            if (ex == null)
            {
                return null;
            }
            if (ex is T found)
            {
                return found;
            }
            var inner = ex is AggregateException agg ? agg.InnerExceptions : (IEnumerable<Exception>)new[] { ex.InnerException };
            foreach (var child in inner)
            {
                var result = child.GetFirstRealOfType<T>();
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        public static bool IsOfTypes(this Exception ex, params Type[] types)
        {
            var real = ex.GetFirstReal();
            return real != null && types.Any(t => t.IsInstanceOfType(real));
        }

        public static bool IsCancellation(this Exception ex)
        {
            return ex.GetFirstReal() is OperationCanceledException;
        }

        /// <summary>
        /// A failure to reach or hear from a server: HTTP, socket, storage transport and timeouts.
        /// </summary>
        public static bool IsNetwork(this Exception ex)
        {
            var real = ex.GetFirstReal();
            if (real is StorageException storage)
            {
                return storage.RequestInformation?.HttpStatusCode == 0 || storage.InnerException is HttpRequestException;
            }
            // HttpClient reports its own timeout as a cancellation whose inner exception is a TimeoutException.
            return real is HttpRequestException || real is SocketException || real is WebException || real is TimeoutException
                || (real is OperationCanceledException && real.InnerException is TimeoutException);
        }
    }
}
