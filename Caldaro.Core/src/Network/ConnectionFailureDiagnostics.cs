/*
 * Turns a connection exception and its chain of causes into one bounded line of text. It walks the
 * chain breadth-first through a queue, so the inner exceptions of an aggregate appear in order
 * alongside ordinary inner exceptions. Both the number of parts and the final length are capped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net;

namespace Caldaro.Core.Network
{
    internal static class ConnectionFailureDiagnostics
    {
        internal static string Describe(Exception failure)
        {
            List<string> parts = new List<string>();
            Queue<Exception> exceptions = new Queue<Exception>();
            if (failure != null)
            {
                exceptions.Enqueue(failure);
            }
            // At most five parts are rendered. A null failure leaves the queue empty, so only the
            // fixed prefix is returned.
            while (exceptions.Count > 0 && parts.Count < 5)
            {
                Exception exception = exceptions.Dequeue();
                string kind = exception.GetType().Name;
                // X8 prints the HResult as eight hex digits in two's complement, so -1 becomes
                // 0xFFFFFFFF.
                string part = (kind.Length <= 48 ? kind : kind.Substring(0, 48)) + " 0x" +
                    exception.HResult.ToString("X8", CultureInfo.InvariantCulture);
                if (exception is WebException web)
                {
                    part += " " + web.Status;
                }
                if (exception is Win32Exception native)
                {
                    part += " native=0x" + native.NativeErrorCode.ToString("X8", CultureInfo.InvariantCulture);
                }
                parts.Add(part);
                if (exception is AggregateException aggregate)
                {
                    foreach (Exception inner in aggregate.InnerExceptions)
                    {
                        // Caps the pending queue at five, so a large aggregate cannot grow it
                        // without bound; any further inner exceptions are dropped.
                        if (exceptions.Count >= 5)
                        {
                            break;
                        }
                        exceptions.Enqueue(inner);
                    }
                }
                else if (exception.InnerException != null)
                {
                    exceptions.Enqueue(exception.InnerException);
                }
            }
            string value = "Connection failed in the Windows service. " + string.Join(" > ", parts);
            // Truncation at 480 characters can cut a part mid-text.
            return value.Length <= 480 ? value : value.Substring(0, 480);
        }
    }
}
