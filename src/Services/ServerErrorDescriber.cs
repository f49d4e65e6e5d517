/*
 * Turns exceptions from server calls into short user-facing messages. Chain walks an exception and
 * its inner exceptions, at most 16 levels, and every scan here goes through it. Classify ranks the
 * causes found along the chain. Describe uses Classify to pick a localized summary through Res,
 * then appends the most useful inner message unless the failure was a timeout. HttpStatusError
 * builds the status-carrying HttpRequestException that Classify later reports as HttpStatus.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using Microsoft.Win32;
using Microsoft.UI.Dispatching;

namespace MELLEBEX.Services
{
    public static class ServerErrorDescriber
    {
        public enum Kind
        {
            Other,
            Timeout,
            Tls,
            Dns,
            ConnectFailed,
            HttpStatus
        }

        /// <summary>
        /// An exception from the resource loader, or an empty lookup result, falls back to the
        /// given text, so a missing resource entry does not surface as a blank message.
        /// </summary>
        private static string Res(string key, string fallback)
        {
            try
            {
                var s = new Microsoft.Windows.ApplicationModel.Resources.ResourceLoader().GetString(key);
                return string.IsNullOrEmpty(s) ? fallback : s;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// True as soon as any level is one of the four transport exception types or has a message
        /// matched by LooksLikeServerCode, so a wrapped SocketException also counts.
        /// </summary>
        public static bool IsServerSideFailure(Exception ex)
        {
            foreach (var e in Chain(ex))
            {
                if (e is HttpRequestException || e is SocketException || e is AuthenticationException || e is TimeoutException)
                    return true;
                if (LooksLikeServerCode(e.Message)) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches messages that end in _TIMEOUT or contain _INFO_ERROR, compared ordinally, so
        /// case must match exactly.
        /// </summary>
        private static bool LooksLikeServerCode(string msg) =>
            !string.IsNullOrEmpty(msg) && (msg.EndsWith("_TIMEOUT", StringComparison.Ordinal) ||
                                           msg.Contains("_INFO_ERROR", StringComparison.Ordinal));

        /// <summary>
        /// Walks from outer to inner. TLS, DNS and non-timeout socket errors return at the first
        /// level that shows them, while timeouts and status codes are only remembered, so a deeper
        /// definite cause wins; e.g. a TaskCanceledException wrapping a SocketException with
        /// HostNotFound gives Dns, not Timeout.
        /// </summary>
        public static Kind Classify(Exception ex)
        {
            var sawTimeout = false;
            var sawStatus = false;
            foreach (var e in Chain(ex))
            {
                if (e is AuthenticationException) return Kind.Tls;

                if (e is SocketException se)
                {
                    switch (se.SocketErrorCode)
                    {
                        // A socket timeout keeps scanning, so a deeper cause can still take
                        // priority.
                        case SocketError.TimedOut:
                            sawTimeout = true;
                            continue;
                        case SocketError.HostNotFound:
                        case SocketError.TryAgain:
                        case SocketError.NoData:
                            return Kind.Dns;
                        default:
                            // Any other socket error code, such as connection refused, is treated
                            // as a failed connect.
                            return Kind.ConnectFailed;
                    }
                }

                // Cancellation counts as a timeout because HttpClient reports its own timeout as a
                // canceled operation.
                if (e is TimeoutException || e is OperationCanceledException || LooksLikeTimeoutCode(e.Message))
                    sawTimeout = true;

                // A status error's message carries the server's reply text, which is no transport
                // cause, so it is not matched against the keywords below.
                if (e is HttpRequestException hre && hre.StatusCode != null) { sawStatus = true; continue; }

                var m = e.Message ?? "";
                // Keyword checks are ordinal, so a lowercase "tls" or "ssl" in a message does not
                // match.
                if (ContainsAny(m, "SSL", "TLS", "certificate", "憑證")) return Kind.Tls;
                if (ContainsAny(m, "No such host", "nodename nor servname", "Name or service not known",
                                    "name resolution"))
                    return Kind.Dns;
            }

            // Timeout outranks HttpStatus when both were seen.
            if (sawTimeout) return Kind.Timeout;
            if (sawStatus) return Kind.HttpStatus;
            return Kind.Other;
        }

        public static string Describe(Exception? ex)
        {
            if (ex == null) return Res("ServerError_Other", "連線伺服器時發生錯誤。");
            var kind = Classify(ex);
            var summary = kind switch
            {
                Kind.Timeout        => Res("ServerError_Timeout",       "伺服器沒有在時限內回應，請稍後再試。"),
                Kind.Tls            => Res("ServerError_Tls",           "無法與伺服器建立安全連線（SSL/TLS）。"),
                Kind.Dns            => Res("ServerError_Dns",           "找不到伺服器位址（DNS 解析失敗）。"),
                Kind.ConnectFailed  => Res("ServerError_ConnectFailed", "無法連線到伺服器。"),
                Kind.HttpStatus     => Res("ServerError_HttpStatus",    "伺服器回應了錯誤。"),
                _                   => Res("ServerError_Other",         "連線伺服器時發生錯誤。"),
            };

            if (kind == Kind.Timeout) return summary;

            var detail = InnermostDetail(ex);
            return string.IsNullOrWhiteSpace(detail) ? summary : summary + "\n" + detail;
        }

        /// <summary>
        /// Renders each level as "TypeName: Message" joined by " ---&gt; "; a null exception gives
        /// an empty string.
        /// </summary>
        public static string FormatChain(Exception? ex)
        {
            var sb = new System.Text.StringBuilder();
            var i = 0;
            foreach (var e in Chain(ex))
            {
                if (i++ > 0) sb.Append(" ---> ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The guard caps the walk at 16 exceptions, however deep the InnerException chain is.
        /// </summary>
        private static IEnumerable<Exception> Chain(Exception? ex)
        {
            var guard = 0;
            for (var cur = ex; cur != null && guard < 16; cur = cur.InnerException, guard++)
                yield return cur;
        }

        private static bool LooksLikeTimeoutCode(string msg) =>
            !string.IsNullOrEmpty(msg) && msg.EndsWith("_TIMEOUT", StringComparison.Ordinal);

        private static bool ContainsAny(string s, params string[] needles)
        {
            foreach (var n in needles) if (s.Contains(n, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Starts from the innermost exception, but if that one carries no HTTP status, the
        /// outermost exception that does replaces it, so the server's reply text is preferred over
        /// a bare transport message.
        /// </summary>
        private static string InnermostDetail(Exception ex)
        {
            var root = ex;
            foreach (var e in Chain(ex)) root = e;

            if (root is not HttpRequestException { StatusCode: not null })
            {
                foreach (var e in Chain(ex))
                    if (e is HttpRequestException { StatusCode: not null } h) { root = h; break; }
            }

            var msg = root.Message ?? "";
            // Keeps only the text after the first "_INFO_ERROR:" marker; e.g. "X_INFO_ERROR: bad
            // key" becomes "bad key".
            var i = msg.IndexOf("_INFO_ERROR:", StringComparison.Ordinal);
            if (i >= 0)
            {
                var tail = msg[(i + "_INFO_ERROR:".Length)..];
                msg = tail.Trim();
            }
            return msg.Trim();
        }

        /// <summary>
        /// Trims before measuring; longer text is cut to max characters plus an ellipsis, so the
        /// result is at most max + 1 characters.
        /// </summary>
        public static string Truncate(string? s, int max = 200)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Trim();
            return s.Length <= max ? s : s[..max] + "…";
        }

        /// <summary>
        /// Message reads "{what}: HTTP 404 NotFound - excerpt", with the excerpt left off for an
        /// empty body. The status is also stored on the exception, which is what Classify and
        /// InnermostDetail detect.
        /// </summary>
        public static HttpRequestException HttpStatusError(string what, HttpStatusCode status, string? body)
        {
            var excerpt = Truncate(body);
            return new HttpRequestException(
                $"{what}: HTTP {(int)status} {status}" + (string.IsNullOrEmpty(excerpt) ? "" : " - " + excerpt),
                null, status);
        }
    }
}
