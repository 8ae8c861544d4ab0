/*
 * xUnit tests that use PseudoTranslationProvider as the host does: construct it with a settings
 * path, Initialize it for a source culture and qps-PLOC, then Translate or Suggest. Most tests
 * read PseudoSetting.config from the test output directory, and others write a small settings file
 * to fix one engine's cultures, replacements or delimiters. The vowel replacements may vary, so
 * assertions check the target with patterns, using Tag for the leading tracker tag and
 * PostfixCopies for the padding count.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Microsoft.Multilingual.Translation.Providers.Tests
{
    public class PseudoTranslationProviderTests
    {
        const string ProjectName = "Tests";

        static readonly string shippedSettings = Path.Combine(AppContext.BaseDirectory, "PseudoSetting.config");

        static readonly Regex placeholders = new Regex(@"\{\d+\}");

        static PseudoTranslationProvider Start(string settings, string source)
        {
            PseudoTranslationProvider provider = new PseudoTranslationProvider(settings);
            provider.Initialize(new CultureInfo(source), new CultureInfo("qps-PLOC"), new ProjectInfo { ProjectName = ProjectName });
            return provider;
        }

        static string WriteSettings(string pseudoElements)
        {
            string path = Path.GetTempFileName();
            // The root is PseudoSettings, and callers pass one or more Pseudo engine elements;
            // each call gets a fresh temp file.
            File.WriteAllText(path, "<PseudoSettings>" + pseudoElements + "</PseudoSettings>");
            return path;
        }

        static TranslationResult Translate(PseudoTranslationProvider provider, string source, string requestId = "1")
        {
            return provider.Translate(new TranslationRequest { RequestId = requestId, Source = source, LockedElementMatches = placeholders.Matches(source) });
        }

        static SuggestionResult[] Suggest(PseudoTranslationProvider provider, string source)
        {
            return provider.Suggest(new SuggestionRequest { RequestId = "1", Source = source, LockedElementMatches = placeholders.Matches(source), ProviderMaxResults = 3 });
        }

        static string Tag(string requestId)
        {
            // The expected tag is the first five characters of the resource tracker for project
            // "Tests" and the request id, in square brackets.
            return "[" + TranslationUtilities.GetResourceTracker(ProjectName, requestId).Substring(0, 5) + "]";
        }

        static int PostfixCopies(string target)
        {
            // Takes the first "_" followed by a run of "!!" pairs and "]", then halves the run's
            // length: "..._!!!!]" captures "!!!!", and 4 / 2 = 2 copies; with no match the group
            // is empty, which gives 0.
            return Regex.Match(target, @"_((?:!!)*)\]").Groups[1].Length / 2;
        }

        [Fact]
        public void TranslateSwapsVowelsAndWrapsTheTextInTaggedDelimiters()
        {
            using (PseudoTranslationProvider provider = Start(shippedSettings, "en-US"))
            {
                TranslationResult result = Translate(provider, "Hello world", "7");

                Assert.Equal(TransState.Succeeded, result.TranslationState.State);
                Assert.Equal(TransType.Machine, result.TranslationType.Type);
                // Splits the target into the bracketed five-character tag and the text between
                // "[!!_" and "_!!!!]"; the eleven characters of "Hello world" get two padding
                // copies here.
                Match parts = Regex.Match(result.Target, @"^(\[\w{5}\])\[!!_(.*)_!!!!\]$");
                Assert.True(parts.Success, result.Target);
                Assert.Equal(Tag("7"), parts.Groups[1].Value);
                string text = parts.Groups[2].Value;
                Assert.Equal("Hello world".Length, text.Length);
                // Checks position by position: 'e' and 'o' may become any of their four accented
                // forms and every other character must stay, so the test holds whichever form is
                // picked.
                for (int i = 0; i < text.Length; i++)
                {
                    char source = "Hello world"[i];
                    if ("eo".IndexOf(source) >= 0)
                    {
                        Assert.Contains(text[i], source == 'e' ? "èéêë" : "òóôö");
                    }
                    else
                    {
                        Assert.Equal(source, text[i]);
                    }
                }
            }
        }

        [Fact]
        public void LockedSpansStayAsTheyAreAndEdgeLocksLeaveTheBrackets()
        {
            using (PseudoTranslationProvider provider = Start(shippedSettings, "en-US"))
            {
                TranslationResult edges = Translate(provider, "{0}Save {1} of {2}");
                // The edge locks {0} and {2} stay outside the tag and delimiters, while the inner
                // {1} stays inside unchanged; '.' accepts any replacement for a, e and o.
                Assert.Matches(@"^\{0\}\[\w{5}\]\[!!_S.v. \{1\} .f _!!!!\]\{2\}$", edges.Target);
                Assert.Null(edges.TranslationState.SubState);

                // A source made only of locks comes back as it is, still Succeeded but with
                // SubState "Fully Locked".
                TranslationResult locked = Translate(provider, "{0}{1}");
                Assert.Equal(TransState.Succeeded, locked.TranslationState.State);
                Assert.Equal("Fully Locked", locked.TranslationState.SubState);
                Assert.Equal("{0}{1}", locked.Target);
            }
        }

        [Fact]
        public void PaddingGrowsWithTheLengthAtTheCulturePercent()
        {
            string longText = new string('x', 40);
            using (PseudoTranslationProvider provider = Start(shippedSettings, "en-US"))
            {
                // Two characters still get one copy and forty get eight under en-US, but forty get
                // only one under fr-FR, so the shipped settings pad fr-FR at a lower percent.
                Assert.Equal(1, PostfixCopies(Translate(provider, "Hi").Target));
                Assert.Equal(8, PostfixCopies(Translate(provider, longText).Target));
            }

            using (PseudoTranslationProvider provider = Start(shippedSettings, "fr-FR"))
            {
                Assert.Equal(1, PostfixCopies(Translate(provider, longText).Target));
            }
        }

        [Fact]
        public void CultureNamesMatchIgnoringCaseWhenSizingThePadding()
        {
            string settings = WriteSettings("<Pseudo><Cultures><Culture Name=\"EN-us\" Percent=\"100\" /></Cultures>"
                                            + "<Delimiters><Prefix /><Postfix /></Delimiters></Pseudo>");
            using (PseudoTranslationProvider provider = Start(settings, "en-US"))
            {
                // Twenty characters at 100 percent give ten "!!" copies, which shows the "EN-us"
                // entry was applied to the en-US source; the padding shows up even though Prefix
                // and Postfix are empty.
                Assert.Equal(10, PostfixCopies(Translate(provider, new string('x', 20)).Target));
            }
        }

        [Fact]
        public void SuggestGivesTheAskedNumberOfResultsNamedByTheProvider()
        {
            using (PseudoTranslationProvider provider = Start(shippedSettings, "en-US"))
            {
                SuggestionResult[] suggestions = Suggest(provider, "Open {0}");

                Assert.Equal(3, suggestions.Length);
                Assert.All(suggestions, s => Assert.Equal(provider.DisplayName, s.ProviderName));
                Assert.All(suggestions, s => Assert.Equal(TransState.Succeeded, s.TranslationState.State));
                // Each suggestion ends with one padding copy and the closing bracket, followed by
                // the trailing lock {0}, which stays outside.
                Assert.All(suggestions, s => Assert.EndsWith("_!!]{0}", s.Target));
            }
        }

        [Fact]
        public void SuggestionsKeepTheStateOfAFailedTranslation()
        {
            // The only replacement maps 'z' to an empty string; the test expects this to fail the
            // translation of "zoo", and each of the three suggestions carries Failed.
            string settings = WriteSettings("<Pseudo><Replacements><Map From=\"z\" To=\"\" /></Replacements></Pseudo>");
            using (PseudoTranslationProvider provider = Start(settings, "en-US"))
            {
                SuggestionResult[] suggestions = Suggest(provider, "zoo");

                Assert.Equal(3, suggestions.Length);
                Assert.All(suggestions, s => Assert.Equal(TransState.Failed, s.TranslationState.State));
            }
        }

        [Fact]
        public void TargetsAreQpsPlocAlone()
        {
            using (PseudoTranslationProvider provider = new PseudoTranslationProvider(shippedSettings))
            {
                CultureInfo source = new CultureInfo("en-US");
                // The name is compared ignoring case, and IsSupported likewise accepts the
                // lower-case "qps-ploc"; neither call needs Initialize first.
                Assert.Equal("qps-PLOC", provider.GetTargets(source).Single().Name, ignoreCase: true);
                Assert.True(provider.IsSupported(source, new CultureInfo("qps-ploc")));
                Assert.False(provider.IsSupported(source, new CultureInfo("fr-FR")));
            }
        }

        [Fact]
        public void InitializeRefusesAnotherTarget()
        {
            using (PseudoTranslationProvider provider = new PseudoTranslationProvider(shippedSettings))
            {
                Assert.Throws<NotSupportedException>(() => provider.Initialize(new CultureInfo("en-US"), new CultureInfo("fr-FR"), new ProjectInfo()));
            }
        }

        [Fact]
        public void InitializeTakesTheEngineMarkedDefaultWhenNoneListsTheSource()
        {
            // Neither engine lists en-US, and the second is marked default with "TRUE" in
            // capitals, which is accepted.
            string settings = WriteSettings("<Pseudo><Cultures><Culture Name=\"de-DE\" Percent=\"0\" /></Cultures><Replacements><Map From=\"a\" To=\"x\" /></Replacements></Pseudo>"
                                            + "<Pseudo IsDefault=\"TRUE\"><Cultures><Culture Name=\"ja-JP\" Percent=\"0\" /></Cultures><Replacements><Map From=\"a\" To=\"y\" /></Replacements></Pseudo>");
            using (PseudoTranslationProvider provider = Start(settings, "en-US"))
            {
                // Exactly "y": the default engine's map was used ahead of the first engine in the
                // file, and these settings add no tag, delimiters or padding.
                Assert.Equal("y", Translate(provider, "a").Target);
            }
        }

        [Fact]
        public void ConstructorRefusesABlankOrMissingPath()
        {
            // A whitespace-only path is refused as an argument, and a path to no file fails with
            // FileNotFoundException, so the file is read during construction.
            Assert.Throws<ArgumentException>(() => new PseudoTranslationProvider(" "));
            Assert.Throws<FileNotFoundException>(() => new PseudoTranslationProvider(Path.Combine(AppContext.BaseDirectory, "missing.config")));
        }

        [Fact]
        public void BothLogosAreEmbeddedPngs()
        {
            using (PseudoTranslationProvider provider = new PseudoTranslationProvider(shippedSettings))
            {
                foreach (ProviderLogoStyle style in new[] { ProviderLogoStyle.StandardCompact, ProviderLogoStyle.PublishingCompact })
                {
                    byte[] header = new byte[4];
                    // ReadExactly throws if the stream holds fewer than four bytes; the expected
                    // four bytes are the start of the PNG signature.
                    provider.GetProviderLogo(style).ReadExactly(header);
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, header);
                }
            }
        }

        [Fact]
        public void NameAndDescriptionComeFromTheResources()
        {
            using (PseudoTranslationProvider provider = new PseudoTranslationProvider(shippedSettings))
            {
                Assert.Equal("Pseudo Translation", provider.DisplayName);
                Assert.StartsWith("Pseudo Translation provides on the fly replacement", provider.Description);
            }
        }

        [Fact]
        public void AFailedTranslationComesBackFailedWithOneErrorLog()
        {
            using (PseudoTranslationProvider provider = Start(shippedSettings, "en-US"))
            {
                // A blank request id makes Translate return a result instead of throwing: Failed,
                // confidence 0, no target, and a single Error log whose inner exception is an
                // ArgumentNullException.
                TranslationResult result = Translate(provider, "Hello", " ");

                Assert.Equal(TransState.Failed, result.TranslationState.State);
                Assert.Equal(0, result.Confidence);
                Assert.Null(result.Target);
                ProviderErrorLog error = Assert.Single(result.Errors);
                Assert.Equal(ErrorSeverity.Error, error.Severity);
                Assert.IsType<ArgumentNullException>(error.InnerException);
            }
        }
    }
}
