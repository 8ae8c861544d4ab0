// Stand-in for the translation host's SDK assembly (Microsoft.Multilingual.Translation), which
// can't be had here. It holds only the types and members that PseudoTranslationProvider uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Multilingual.Translation
{
    public enum TransState
    {
        Succeeded,
        Failed
    }

    public enum TransType
    {
        Machine
    }

    public enum ErrorSeverity
    {
        Error
    }

    public enum ErrorCategory
    {
        OtherError
    }

    public enum ProviderLogoStyle
    {
        StandardCompact,
        PublishingCompact
    }

    /// <summary>
    /// What the host implements a plug-in against.
    /// </summary>
    public interface ITranslationProvider : IDisposable
    {
        void Initialize(CultureInfo source, CultureInfo target, ProjectInfo initializationData);

        CultureInfo[] GetTargets(CultureInfo source);

        bool IsSupported(CultureInfo source, CultureInfo target);

        TranslationResult Translate(TranslationRequest request);

        SuggestionResult[] Suggest(SuggestionRequest request);

        Stream GetProviderLogo(ProviderLogoStyle style);

        string DisplayName { get; }

        string Description { get; }
    }

    public class ProjectInfo
    {
        public string ProjectName { get; set; }
    }

    public class TranslationRequest
    {
        public string RequestId { get; set; }
        public string Source { get; set; }
        public int MinimumConfidence { get; set; }
        public MatchCollection LockedElementMatches { get; set; }
    }

    public class SuggestionRequest : TranslationRequest
    {
        public int ProviderMaxResults { get; set; }
    }

    public class TranslationState
    {
        public TransState State { get; set; }
        public string SubState { get; set; }
    }

    public class TranslationType
    {
        public TransType Type { get; set; }
    }

    public class ProviderErrorLog
    {
        public ErrorSeverity Severity { get; set; }
        public ErrorCategory Category { get; set; }
        public string Message { get; set; }
        public Exception InnerException { get; set; }
    }

    public class TranslationResult
    {
        public string RequestId { get; set; }
        public string Target { get; set; }
        public int Confidence { get; set; }
        public TranslationState TranslationState { get; set; }
        public TranslationType TranslationType { get; set; }
        public List<ProviderErrorLog> Errors { get; } = new List<ProviderErrorLog>();
    }

    public class SuggestionResult
    {
        public string RequestId { get; set; }
        public string ProviderName { get; set; }
        public int Confidence { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public TranslationState TranslationState { get; set; }
    }

    public static class TranslationUtilities
    {
        /// <summary>
        /// A checksum of the project name and the resource id: the hex of their SHA-256 hash.
        /// </summary>
        public static string GetResourceTracker(string projectName, string resourceId)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(projectName + "\0" + resourceId));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
