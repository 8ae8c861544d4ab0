/*
 * Pseudo-translates text into the qps-PLOC culture by swapping characters for random look-alikes
 * chosen by config, then wrapping the result in delimiters and padding. Initialize picks one
 * Pseudo element from an XML config by source culture, then fills the replacement rules,
 * per-culture expansion percents, delimiter strings and the resource-tracker flag. It must run
 * before Translate; until then there are no rules, the delimiters are null and the percent is 0.
 * Translate records locked regions in a shared dictionary, replaces rule-matched characters,
 * writes the locked text back, and moves locked text at either edge outside the brackets before
 * padding the middle. Suggest repeats Translate to produce several random variants.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Multilingual.Translation.Providers.Resources;


namespace Microsoft.Multilingual.Translation.Providers
{
    /// <summary>
    /// Holds the delimiter strings placed around pseudo text; the provider keeps two instances,
    /// reading only the Prefix properties of one and only the Postfix properties of the other.
    /// </summary>
    class PseudoDelimiters
    {
        /// <summary>
        /// Fallbacks used only when a Prefix or Postfix config element exists but lacks that
        /// attribute; with no such element the instance properties stay null.
        /// </summary>
        internal static string DefaultPrefixCharacter = "[";
        internal static string DefaultPostfixCharacter = "]";
        internal static string DefaultPrefixExpansion = "!!";
        internal static string DefaultPostfixExpansion = "!!";
        internal static string DefaultPrefixSeparator = "_";
        internal static string DefaultPostfixSeparator = "_";

        public string PrefixCharacter { get; set; }
        public string PostfixCharacter { get; set; }
        public string PrefixExpansion { get; set; }
        public string PostfixExpansion { get; set; }
        public string PrefixSeparator { get; set; }
        public string PostfixSeparator { get; set; }

        public PseudoDelimiters()
        {
        }
    }

    /// <summary>
    /// One replacement rule: in each match of From, the first character is replaced by one
    /// character picked at random from To.
    /// </summary>
    class PseudoEngine
    {
        public Regex From
        {
            get;
            set;
        }

        public string To
        {
            get;
            set;
        }

        internal PseudoEngine(string expression, string replacement)
        {
            // The pattern comes from config text as written, so an invalid pattern throws
            // ArgumentException out of Initialize.
            this.From = new Regex(expression);
            this.To = replacement;
        }
    }

	public class PseudoTranslationProvider : ITranslationProvider
	{
        /// <summary>
        /// Set from the EnableResourceTracker attribute; when true, each output gets a bracketed
        /// five-character tracker in front of the expanded text.
        /// </summary>
        private bool isHashIdEnabled { get; set; }

        private ProjectInfo projectInfo { get; set; }

        private string pseudoConfig;

	    /// <summary>
	    /// Rules in config document order; Translate applies them in this order.
	    /// </summary>
	    private List<PseudoEngine> pseudoEngineCollection = new List<PseudoEngine>();

        private List<SourceCultureOM> sourceLanguages = new List<SourceCultureOM>();

		PseudoDelimiters prefixOM = new PseudoDelimiters();
		PseudoDelimiters postfixOM = new PseudoDelimiters();

        /// <summary>
        /// Locked regions of the current request, keyed by the lock's Match (index and length) and
        /// holding its original text. This instance field is shared by Translate,
        /// UpdateTargetByReservedCollection and IdentifyAndExpand, and is cleared when each request
        /// starts.
        /// </summary>
        private Dictionary<Match, string> reservedCollection = new Dictionary<Match, string>();

        /// <summary>
        /// Static, so every provider instance draws replacement characters from one generator.
        /// </summary>
        private static Random randomIndex = new Random();

        //default logo
        private Stream logoTranslateStandard = null;
        private Stream logoSuggestStandard = null;

        const string pseudoEngineName = "Pseudo";
        const string defaultPseudoEngineFlag = "IsDefault";
        const string cultures = "Cultures";
        const string culture = "Culture";
        const string name = "Name";
        const string percent = "Percent";
        const string replacements = "Replacements";
        const string map = "Map";
        const string from = "From";
        const string to = "To";
        const string delimiters = "Delimiters";
        const string prefix = "Prefix";
        const string postfix = "Postfix";
        const string character = "Character";
        const string expansion = "Expansion";
        const string separator = "Separator";
        const string EnableResourceTracker = "EnableResourceTracker";

        /// <summary>
        /// Matches the whole string, newlines included, as group 1; CreateExpandedString replaces
        /// that single match with $1 wrapped in delimiters and padding.
        /// </summary>
        const string delimiterRegex = @"((.|\s)*)";
        const string captureGroup = @"$1";

        //this is for locale，we need gengerate QPS-ploc
        private const string qps_PLOC = "qps-PLOC";

        /// <summary>
        /// Percent of the middle text's length that sizes the postfix padding; stays 0 when no
        /// Culture entry matches the source.
        /// </summary>
        private int expansionPercent;


		/// <summary>
		/// Only checks that the file exists; parsing waits for Initialize.
		/// GetManifestResourceStream returns null for a resource name it cannot find, so either
		/// logo may be null.
		/// </summary>
		public PseudoTranslationProvider(string pseudoConfigFile)
        {
            if (string.IsNullOrWhiteSpace(pseudoConfigFile))
            {
                throw new ArgumentException("Cannot be null or empty", "pseudoConfigFile");
            }

            if (!File.Exists(pseudoConfigFile))
            {
                throw new FileNotFoundException("Cannot find pseudo configuration file", pseudoConfigFile);
            }

            this.pseudoConfig = pseudoConfigFile;

            //default logo
            this.logoTranslateStandard = Assembly.GetExecutingAssembly().GetManifestResourceStream("Microsoft.Multilingual.Translation.Providers.Images.PseudoProviderLogo.png");
            this.logoSuggestStandard = Assembly.GetExecutingAssembly().GetManifestResourceStream("Microsoft.Multilingual.Translation.Providers.Images.PseudoSuggestionLogo.png");
        }
	    public void Initialize(CultureInfo source, CultureInfo target, ProjectInfo initializationData)
	    {
            if (source == null) throw new ArgumentNullException("source");
            if (target == null) throw new ArgumentNullException("target");
            // Only qps-PLOC is accepted as a target, compared ignoring case; any source culture is
            // allowed and only steers which config section is chosen.
            if (!target.Name.Equals(qps_PLOC, StringComparison.CurrentCultureIgnoreCase)) throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Pseudo Provider doesn't support translate from: {0} To: {1}", source, target));

            this.projectInfo = initializationData;

            //load config infomation.
            XElement pseudoSetting = LoadPseudoConfig(source, pseudoConfig);

            if(pseudoSetting != null)
            {
                //initialize pseudoEngine
                InitializePseudoEngine(pseudoSetting);

                //initialize SourceCultureOM
                InitializeSourceCulture(pseudoSetting);

                //initialize Delimiter
                InitializeDelimiter(pseudoSetting);

                //initialize resource tracker settings
                InitializeResourceTrackerSettings(pseudoSetting);

                // Must come after InitializeSourceCulture, which fills the list this searches.
                expansionPercent = GetExpansionPercent(source);
            }
	    }

	    public CultureInfo[] GetTargets(CultureInfo source)
	    {

            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // Offers exactly one target whatever the source culture is.
            return new CultureInfo[] { new CultureInfo(qps_PLOC) };
        }

	    public bool IsSupported(CultureInfo source, CultureInfo target)
	    {
	        if (source == null)
	        {
	            throw new ArgumentNullException("source");
	        }
	        if (target == null)
	        {
	            throw new ArgumentNullException("target");
	        }

	        // Case-insensitive, so "QPS-ploc" is also supported.
	        if (target.Name.ToUpperInvariant() == qps_PLOC.ToUpperInvariant())
	        {
	            return true;
	        }

	        return false;
	    }

	    /// <summary>
	    /// The argument checks throw to the caller; everything inside the try is reported through
	    /// the returned result instead.
	    /// </summary>
	    public TranslationResult Translate(TranslationRequest request)
	    {
			if(request == null)
                throw new ArgumentNullException("request");
            // Null is rejected, but an empty collection is allowed and means nothing is locked.
            if (request.LockedElementMatches == null)
                throw new ArgumentException("LockedElementMatches cannot be null", "LockedElementMatches");
            if (string.IsNullOrWhiteSpace(request.Source))
                throw new ArgumentException("TranslationRequest.Source");

            TranslationResult result = new TranslationResult();

			try
			{
				StringBuilder targetText = new StringBuilder();
				bool fullyReserved = false;
                // The dictionary is instance state, so entries from the previous request must go
                // before new locks are recorded.
                reservedCollection.Clear();

                //reservedString is target string's reserve substring
                MatchCollection mc = request.LockedElementMatches;

                //manually reserve the target string
                if (mc != null && mc.Count > 0)
                    fullyReserved = this.GetReservedStringByResourceLock(request.Source, mc);

                //translate source text into a target string
                targetText = this.Translate(request.Source);

                //update target string with the reserved substring
                if (reservedCollection.Count > 0)
                {
                    // The private Translate keeps the text length, so lock positions taken from
                    // the source still point at the same characters here.
                    this.UpdateTargetByReservedCollection(ref targetText);
                }

				//target text with resource tracker
				result.Target = IdentifyAndExpand(targetText, request.RequestId);

				result.RequestId = request.RequestId;
				// True when the lock lengths add up to the source length; e.g. source "{0}" with
				// one lock "{0}" gives 3 == 3.
				if (fullyReserved)
				{
					result.TranslationState = new TranslationState() { State = TransState.Succeeded, SubState = "Fully Locked" };
				}
				else
				{
					result.TranslationState = new TranslationState() { State =  TransState.Succeeded};
				}
				result.TranslationType = new TranslationType() { Type = TransType.Machine };
				// Fixed at 100 for every successful pseudo translation.
				result.Confidence = 100;
			}
			catch (Exception e)
			{

				// Any exception from the steps above becomes a Failed result with Confidence 0 and
				// the message as sub-state, so callers see no throw.
				result.RequestId = request.RequestId;
				result.TranslationState = new TranslationState() { State = TransState.Failed, SubState = e.Message };
				result.Confidence = 0;
                result.Errors.Add(new ProviderErrorLog { Severity = ErrorSeverity.Error, Category = ErrorCategory.OtherError, Message = e.Message, InnerException = e });

			}

            return result;
	    }

	    /// <summary>
	    /// Runs a full Translate ProviderMaxResults times, so zero or a negative count returns an
	    /// empty array.
	    /// </summary>
	    public SuggestionResult[] Suggest(SuggestionRequest request)
	    {
	        if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (string.IsNullOrWhiteSpace(request.Source))
            {
                throw new ArgumentException("SuggestionRequest.Source");
            }
			
            List<SuggestionResult> suggestion = new List<SuggestionResult>();

            // Each pass draws new random characters, so the suggestions usually differ. Failed
            // translations still count, because Translate never returns null, and each one
            // keeps its translation's state.
            for (int index = 0; index < request.ProviderMaxResults; ++index)
            {
                TranslationRequest translationRequest = new TranslationRequest
                        {
                            RequestId = request.RequestId,
                            MinimumConfidence = request.MinimumConfidence,
                            Source = request.Source,
                            LockedElementMatches = request.LockedElementMatches
                        };

                TranslationResult translationResult = Translate(translationRequest);

                if (translationResult != null)
                {
                    SuggestionResult suggestionResult = new SuggestionResult()
                    {
                        RequestId = request.RequestId,
                        ProviderName = PseudoRes.ProviderDisplayName,
                        Confidence = translationResult.Confidence,
                        Source = request.Source,
                        Target = translationResult.Target,
                        TranslationState = translationResult.TranslationState
                    };

                    suggestion.Add(suggestionResult);
                }
            }

            return suggestion.ToArray();
	    }

        /// <summary>
        /// Returns the same stream instance on every call, so a reader that moves or closes it
        /// affects later callers.
        /// </summary>
        public Stream GetProviderLogo(ProviderLogoStyle style)
        {
            switch (style)
            {
                case ProviderLogoStyle.StandardCompact:

                    return this.logoTranslateStandard;

                case ProviderLogoStyle.PublishingCompact:

                    return this.logoSuggestStandard;

                default:
                    throw new NotSupportedException(style.ToString());
            }
        }

        /// <summary>
        /// Nulls the parsed settings and lock state; after this a Translate call fails inside its
        /// try and comes back as a Failed result.
        /// </summary>
        public void Dispose()
        {
            reservedCollection = null;
            pseudoEngineCollection = null;
            sourceLanguages = null;
            prefixOM = null;
            postfixOM = null;
            projectInfo = null;
        }

        public string DisplayName
        {
            get { return PseudoRes.ProviderDisplayName; }
        }

        public string Description
        {
            get { return PseudoRes.ProviderDescription; }
        }

        /// <summary>
        /// Chooses the Pseudo element whose Culture list names the source culture, else the default
        /// one; any parse or lookup error is wrapped in a general Exception.
        /// </summary>
        private XElement LoadPseudoConfig(CultureInfo sourceCultrue, string configFile)
        {
            Debug.Assert(configFile != null);
            Debug.Assert(!string.IsNullOrWhiteSpace(configFile));

            XElement pseudoSetting = null;

            if (!File.Exists(configFile))
            {
                // Thrown outside the try, so it reaches the caller unwrapped.
                throw new FileNotFoundException("Cannot find PseudoSetting.config");
            }

            try
            {
                XDocument configDoc = XDocument.Load(configFile);
                // Descendants, so Pseudo elements at any depth are candidates, in document order;
                // the first one that lists the source culture wins.
                var pseudoSettingCollection = configDoc.Descendants(pseudoEngineName);

                //select pseudo engine, if find engine by param("CultureInfo sourceCultrue") then use it, or use default engine . 
                foreach (XElement pseudoSettingNode in pseudoSettingCollection)
                {
                    // The culture name match ignores case, here and in GetExpansionPercent.
                    if (pseudoSettingNode.Descendants(culture).Count(p => p.Attribute(name).Value.Equals(sourceCultrue.Name, StringComparison.OrdinalIgnoreCase)) > 0)
                    {
                        pseudoSetting = pseudoSettingNode;
                        break;
                    }
                }

                //if not find informatin relate with sourceCultrue , then use the default Engine.
                if (pseudoSetting == null)
                {
                    // Falls back to the Pseudo element marked IsDefault="true", else the first one.
                    // First() throws when there is none, and the catch wraps that error.
                    pseudoSetting = pseudoSettingCollection.FirstOrDefault(p => bool.TryParse((string)p.Attribute(defaultPseudoEngineFlag), out bool isDefault) && isDefault)
                                    ?? pseudoSettingCollection.First();
                }
            }
            catch (Exception ex)
            {
                // Also catches a Culture element without a Name attribute, whose Value access
                // throws NullReferenceException above.
                throw new Exception("Error while loading PseudoSetting config file.", ex);
            }

            return pseudoSetting;
        }

        /// <summary>
        /// Map elements missing From or To are skipped without error.
        /// </summary>
        private void InitializePseudoEngine(XElement pseudoSetting)
        {
            if (pseudoSetting == null)
                throw new ArgumentNullException("pseudoSetting");

            string exp = string.Empty;
            string rep = string.Empty;

            foreach (XElement pseudoSettingNode in pseudoSetting.Descendants(replacements))
            {
                foreach (XElement mapNode in pseudoSettingNode.Elements(map))
                {
                    XAttribute fromAttribute = mapNode.Attribute(from);
                    XAttribute toAttribute = mapNode.Attribute(to);

                    if (fromAttribute != null && toAttribute != null)
                    {
                        // Both values are trimmed, so leading or trailing spaces in a pattern or a
                        // character set are dropped.
                        exp = fromAttribute.Value.Trim().ToString();
                        rep = toAttribute.Value.Trim().ToString();

                        PseudoEngine pseudoEngine = new PseudoEngine(exp, rep);

                        this.pseudoEngineCollection.Add(pseudoEngine);
                    }
                }
            }
        }

        /// <summary>
        /// Collects Name and Percent pairs from every Cultures element; entries missing either
        /// attribute are skipped.
        /// </summary>
        private void InitializeSourceCulture(XElement pseudoSetting)
        {
            if (pseudoSetting == null)
                throw new ArgumentNullException("pseudoSetting");

            foreach (XElement cultureSetting in pseudoSetting.Descendants(cultures))
            {
                foreach (XElement cultureNode in cultureSetting.Elements(culture))
                {
                    XAttribute nameAttribute = cultureNode.Attribute(name);
                    XAttribute percentAttribute = cultureNode.Attribute(percent);

                    if (nameAttribute != null && percentAttribute != null)
                    {
                        SourceCultureOM sourceCultureOM = new SourceCultureOM();

                        sourceCultureOM.SourceCultureName = nameAttribute.Value.Trim().ToString();

                        // Parsed with invariant rules: "30" gives 30 and "abc" gives 0, while "-5"
                        // parses but makes the ExpansionPercent setter throw, which ends
                        // Initialize.
                        if (!Int32.TryParse(percentAttribute.Value.Trim(), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out int percentValue))
                        {
                            percentValue = 0; // Set the default percentValue if format is invalid.
                        }
                        sourceCultureOM.ExpansionPercent = percentValue;

                        this.sourceLanguages.Add(sourceCultureOM);
                    }
                }
            }
        }

        /// <summary>
        /// Each Prefix or Postfix element overwrites the same properties, so the last one processed
        /// wins; attributes missing on a present element take the static defaults.
        /// </summary>
        private void InitializeDelimiter(XElement pseudoSetting)
        {
            if (pseudoSetting == null)
                throw new ArgumentNullException("pseudoSetting");

            foreach (XElement delimiterSetting in pseudoSetting.Descendants(delimiters))
            {
                foreach (XElement prefixNode in delimiterSetting.Elements(prefix))
                {
                    this.prefixOM.PrefixCharacter = ((prefixNode.Attribute(character) != null) ?
                                                     prefixNode.Attribute(character).Value.Trim().ToString() :
                                                     PseudoDelimiters.DefaultPrefixCharacter);

                    this.prefixOM.PrefixExpansion = ((prefixNode.Attribute(expansion) != null) ?
                                                     prefixNode.Attribute(expansion).Value.Trim().ToString() :
                                                     PseudoDelimiters.DefaultPrefixExpansion);

                    this.prefixOM.PrefixSeparator = ((prefixNode.Attribute(separator) != null) ?
                                                     prefixNode.Attribute(separator).Value.Trim().ToString() :
                                                     PseudoDelimiters.DefaultPrefixSeparator);
                }

                foreach (XElement postfixNode in delimiterSetting.Elements(postfix))
                {
                    this.postfixOM.PostfixCharacter = ((postfixNode.Attribute(character) != null) ?
                                                       postfixNode.Attribute(character).Value.Trim().ToString() :
                                                       PseudoDelimiters.DefaultPostfixCharacter);

                    this.postfixOM.PostfixExpansion = ((postfixNode.Attribute(expansion) != null) ?
                                                       postfixNode.Attribute(expansion).Value.Trim().ToString() :
                                                       PseudoDelimiters.DefaultPostfixExpansion);

                    this.postfixOM.PostfixSeparator = ((postfixNode.Attribute(separator) != null) ?
                                                       postfixNode.Attribute(separator).Value.Trim().ToString() :
                                                       PseudoDelimiters.DefaultPostfixSeparator);
                }

            }
        }

        /// <summary>
        /// Returns a new builder holding the source with rule-matched characters replaced; locked
        /// text is restored later by UpdateTargetByReservedCollection.
        /// </summary>
        private StringBuilder Translate(string sourceText)
        {
            if (sourceText == null)
                throw new ArgumentNullException("sourceText");

            StringBuilder targetText = new StringBuilder();
            targetText.Append(sourceText);

            try
            {
                foreach (PseudoEngine pseudoNode in pseudoEngineCollection)
                {
                    // Matches are taken from the unchanged source, not from text already
                    // rewritten, so a later rule can overwrite a character that an earlier rule
                    // replaced.
                    MatchCollection mc = pseudoNode.From.Matches(sourceText);

                    foreach (Match item in mc)
                    {
                        // An empty To set makes SelectCharacter throw ArgumentOutOfRangeException,
                        // which is rethrown below.
                        string replacementValue = SelectCharacter(pseudoNode.To);

                        // Only the match's first character is swapped, one for one, so length and
                        // indexes stay equal to the source; e.g. pattern "e" with To "éè" turns
                        // "see" into "séè", "sèé" or a similar mix.
                        targetText.Remove(item.Index, 1);
                        targetText.Insert(item.Index, replacementValue);
                    }
                }
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Passes on the inner exception of the caught one; the public Translate turns
                // either rethrow into a Failed result.
                throw new ArgumentOutOfRangeException("the index is invalid", ex.InnerException);
            }
            catch (Exception)
            {
                throw new Exception("error while update the target string with the reserved string");
            }

            return targetText;
        }

        /// <summary>
        /// Returns a value from 0 to upperLimit - 1, or 0 when upperLimit is 0.
        /// </summary>
        private int GetRandomNumber(int upperLimit)
        {
           return randomIndex.Next(upperLimit);
        }

        private string SelectCharacter(string replacementString)
        {
            if (replacementString == null)
                throw new ArgumentNullException("replacementString");

            // Each character is equally likely; e.g. "aáà" gives index 0, 1 or 2.
            int index = GetRandomNumber(replacementString.Length);
            return replacementString.Substring(index, 1);
        }

        /// <summary>
        /// Splits the text into locked head, unlocked middle and locked tail, pads only the middle,
        /// and puts the tracker right after the head.
        /// </summary>
        private string IdentifyAndExpand(StringBuilder targetString, string resourceid)
        {
            if (targetString == null)
            {
                throw new ArgumentNullException("targetString");
            }

            string targetHead = string.Empty; //store head of the target string
            string targetTail = string.Empty; //store tail of the target string

            if (reservedCollection != null && reservedCollection.Count > 0)
            {
                try
                {
                    int reservedSubStringLen = 0;
                    foreach (var pair in reservedCollection)
                    {
                        reservedSubStringLen += pair.Value.Length;
                    }

                    // When the locks cover the whole text, the text is returned with no tracker,
                    // delimiters or padding.
                    if (reservedSubStringLen >= targetString.Length)
                    {
                        return targetString.ToString();
                    }

                    // Walks entries from the last one in enumeration order backwards, peeling
                    // locks that reach the end of the text into the tail.
                    int rsCount = reservedCollection.Count - 1;

                    //make the tail string.
                    for (; rsCount >= 0; rsCount--)
                    {
                        var rsNode = reservedCollection.ElementAt(rsCount);

                        // E.g. "Hëllö {0}" (length 9) with lock "{0}" at index 6, length 3: 6 + 3
                        // >= 9, so the tail becomes "{0}" and the text "Hëllö ".
                        if (rsNode.Key.Index + rsNode.Key.Length >= targetString.Length)
                        {
                            Debug.Assert((rsNode.Key.Index + rsNode.Key.Length <= targetString.Length));
                            targetTail = targetString.ToString().Substring(rsNode.Key.Index, rsNode.Key.Length) + targetTail;
                            targetString.Remove(rsNode.Key.Index, rsNode.Key.Length);
                        }
                        else
                        {
                            break;
                        }

                    }

                    //make the head of target string
                    int i = 0, offSet = 0;

                    // Stops before any entry already moved into the tail, since rsCount now marks
                    // the last entry left.
                    for (; i <= rsCount; i++)
                    {
                        var rsNode = reservedCollection.ElementAt(i);

                        // offSet counts characters already cut from the front, so a lock at index
                        // 3 that follows a 3-character lock at index 0 now starts at 0.
                        if ((rsNode.Key.Index - offSet) == 0)
                        {
                            Debug.Assert((rsNode.Key.Index - offSet + rsNode.Key.Length <= targetString.Length));
                            targetHead += targetString.ToString().Substring(rsNode.Key.Index - offSet, rsNode.Key.Length);
                            targetString.Remove(rsNode.Key.Index - offSet, rsNode.Key.Length);
                            offSet += rsNode.Key.Length;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    throw new ArgumentOutOfRangeException("The index is invalid", ex.InnerException);
                }
            }

            // Padding is sized from the middle only, after head and tail locks are removed.
            string targetText = this.CreateExpandedString(targetString);
            string resourceTracker = CreateResourceTracker(resourceid);

            // E.g. with the tracker off, default delimiters and 0%, the middle "Hëllö " with tail
            // "{0}" gives "[!!_Hëllö _!!]{0}".
            return targetHead + resourceTracker + targetText + targetTail;
        }

        /// <summary>
        /// Returns an empty string when the tracker is off; the id check still runs first.
        /// </summary>
        private string CreateResourceTracker(string resourceid)
        {
            // A blank request id throws even with the tracker off, and Translate reports that as a
            // Failed result.
            if(string.IsNullOrWhiteSpace(resourceid))
            {
                throw new ArgumentNullException("resourceid");
            }

            string resourceTracker = string.Empty;

            if (isHashIdEnabled)
            {
                string projectName = string.Empty;
                // Without project info, the checksum is built from an empty project name.
                if (projectInfo != null)
                {
                    projectName = projectInfo.ProjectName;
                }
                string checkSum = TranslationUtilities.GetResourceTracker(projectName, resourceid);
                Debug.Assert((5 <= checkSum.Length));

                // Uses only the first five characters of the checksum, placed between
                // PrefixCharacter and PostfixCharacter.
                resourceTracker = String.Format(CultureInfo.CurrentCulture, "{0}{1}{2}", prefixOM.PrefixCharacter, checkSum.Substring(0, 5), postfixOM.PostfixCharacter);
            }
            return resourceTracker;
        }

        /// <summary>
        /// Wraps the whole text as prefix character, prefix padding, separator, text, separator,
        /// postfix padding and postfix character.
        /// </summary>
        private string CreateExpandedString(StringBuilder targetString)
        {
            StringBuilder prefixExpansion = new StringBuilder();
            StringBuilder postfixExpansion = new StringBuilder();

            Regex captureWholeText = new Regex(delimiterRegex);

            GetExpansion(targetString.Length, expansionPercent, ref prefixExpansion, ref postfixExpansion);

            // Null delimiter properties, left by a config with no Prefix or Postfix element, join
            // as empty text. The result is a Regex replacement pattern, so a "$" in a delimiter is
            // read as a substitution token.
            string replacementString = prefixOM.PrefixCharacter + prefixExpansion.ToString() + prefixOM.PrefixSeparator
                                       + captureGroup + postfixOM.PostfixSeparator + postfixExpansion.ToString() + postfixOM.PostfixCharacter;

            // Replaces only the first match, which the pattern makes the entire text from index 0;
            // an empty string still matches, giving "[!!__!!]" with defaults.
            return captureWholeText.Replace(targetString.ToString(), replacementString, 1);
        }

        /// <summary>
        /// The prefix always gets one PrefixExpansion unit; the postfix gets one unit or roughly
        /// half the computed extra length in units.
        /// </summary>
        private void GetExpansion(int sourceStringLegth, int percent, ref StringBuilder prefixExpansion, ref StringBuilder postfixExpansion)
        {
            double targetStringExpansion = 0; //expand charactor string length
            if (percent < 0) throw new ArgumentOutOfRangeException("percent");

            //expand the head.
            prefixExpansion.Append(prefixOM.PrefixExpansion);

            // Extra length is length * percent / 100; e.g. 10 characters at 30% give 3, which is
            // <= 4, so one postfix unit.
            targetStringExpansion = sourceStringLegth * percent * 0.01;

            //no need to expand tail
            if (targetStringExpansion <= 4)
            {
                postfixExpansion.Append(postfixOM.PostfixExpansion);
            }
            // expand tail. divide by 2 times when doing properly.
            else
            {
                // Math.Round rounds halves to even: 10 characters at 50% give 5, halved to 2.5,
                // rounded to 2 units; 20 at 30% give 6, then 3 units, "!!!!!!" with defaults.
                targetStringExpansion = Math.Round(targetStringExpansion / 2);

                for (int i = 0; i < targetStringExpansion; i++)
                {
                    postfixExpansion.Append(postfixOM.PostfixExpansion);
                }
            }
        }

        /// <summary>
        /// The first entry whose name matches wins; with no match the result is 0.
        /// </summary>
        private int GetExpansionPercent(CultureInfo sourceCultrue)
        {
            if (sourceCultrue == null)
                throw new ArgumentNullException("sourceCultrue");

            int percent = 0;

            foreach (SourceCultureOM sourceCultureNode in sourceLanguages)
            {
                if (sourceCultureNode.SourceCultureName.Equals(sourceCultrue.Name, StringComparison.OrdinalIgnoreCase))
                {
                    percent = sourceCultureNode.ExpansionPercent;
                    break;
                }
            }
            return percent;
        }

        /// <summary>
        /// Stores each lock with its original text and reports whether the lock lengths add up to
        /// the whole source length.
        /// </summary>
        private bool GetReservedStringByResourceLock(string sourceText, MatchCollection matchCollection)
        {
            int length = 0;

            Debug.Assert(matchCollection != null);
            Debug.Assert(reservedCollection.Count == 0);

            foreach (Match item in matchCollection)
            {
                Debug.Assert((sourceText.Length >= item.Index + item.Length));
                this.reservedCollection.Add(item, item.Value);
                length += item.Length;
            }

            // E.g. source "Hi {0}" (length 6) with lock "{0}" gives 3 != 6, so it is not fully
            // locked.
            return length == sourceText.Length;
        }

        /// <summary>
        /// Writes each lock's original text back over the pseudo characters at the same positions.
        /// </summary>
        private void UpdateTargetByReservedCollection(ref StringBuilder sourceText)
        {
            if (sourceText == null)
            {
                throw new ArgumentNullException("sourceText");
            }

            if (sourceText.Length == 0)
            {
                return;
            }

            try
            {
                foreach (var item in reservedCollection)
                {
                    // E.g. "Hëllö {0}" produced by rules that also touched the lock region gets
                    // indices 6 to 8 replaced with "{0}" again; equal lengths keep later indexes
                    // valid.
                    sourceText.Remove(item.Key.Index, item.Key.Length);
                    sourceText.Insert(item.Key.Index, item.Value);
                }
            }
            catch (ArgumentOutOfRangeException ex)
            {
                throw new ArgumentOutOfRangeException("the index is invalid", ex.InnerException);
            }
            catch (Exception)
            {
                throw new Exception("error while update the target string with the reserved string");
            }
        }

        /// <summary>
        /// Reads EnableResourceTracker on the chosen Pseudo element itself; Boolean.Parse accepts
        /// "true" or "false" in any case, and a missing or other value leaves the tracker off.
        /// </summary>
        private void InitializeResourceTrackerSettings(XElement pseudoSetting)
        {
            if (pseudoSetting == null)
            {
                throw new ArgumentNullException("pseudoSetting");
            }
            try
            {
                string hashIdStr = pseudoSetting.Attribute(EnableResourceTracker).Value.Trim().ToString();
                isHashIdEnabled = Boolean.Parse(hashIdStr);
            }
            catch (Exception)
            {
                isHashIdEnabled = false;
            }
        }
	}
}
