/*
 * Drives PseudoTranslationProvider as a host would. Setup reads the settings file, prints the
 * provider's name, description, logo sizes and targets, then calls Initialize; any exception there
 * prints its message and exits with 1. Each line of standard input then becomes one translation
 * request and one three-result suggestion request, with its line number as the request id and its
 * {n} placeholders as locked spans.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.Multilingual.Translation.Providers.Example
{
    /// <summary>
    /// Does the host's part: loads the provider with a settings file, initialises it for a source
    /// culture, then translates and suggests each line read from standard input.
    /// Usage: SETTINGS SOURCE [TARGET], TARGET being qps-PLOC unless given.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Finds placeholders such as "{0}" or "{12}"; the tests show such locked spans come back
        /// unchanged in the target.
        /// </summary>
        static readonly Regex placeholders = new Regex(@"\{\d+\}");

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SETTINGS SOURCE [TARGET]");
                return 2;
            }

            CultureInfo source = new CultureInfo(args[1]);
            CultureInfo target = new CultureInfo(args.Length > 2 ? args[2] : "qps-PLOC");
            // Declared outside the try so the using block can take it; the catch returns, so it is
            // always assigned by then.
            PseudoTranslationProvider provider;

            try
            {
                provider = new PseudoTranslationProvider(args[0]);

                Console.WriteLine("{0}: {1}", provider.DisplayName, provider.Description);
                Console.WriteLine("Logos: {0} and {1} bytes", provider.GetProviderLogo(ProviderLogoStyle.StandardCompact).Length, provider.GetProviderLogo(ProviderLogoStyle.PublishingCompact).Length);
                Console.WriteLine("Targets: {0}", string.Join(", ", provider.GetTargets(source)));
                Console.WriteLine("Supported {0} to {1}: {2}", source, target, provider.IsSupported(source, target));

                // Initialize must come before Translate and Suggest; the tests show it throws
                // NotSupportedException for any target but qps-PLOC, which gives exit code 1 here.
                provider.Initialize(source, target, new ProjectInfo { ProjectName = "Example" });
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            using (provider)
            {
                string line;
                int number = 0;

                while ((line = Console.ReadLine()) != null)
                {
                    number++;
                    string requestId = number.ToString(CultureInfo.InvariantCulture);
                    MatchCollection locks = placeholders.Matches(line);

                    // Only ArgumentException is caught, so a refused line is reported under its
                    // number and reading goes on; any other exception ends the program.
                    try
                    {
                        TranslationResult result = provider.Translate(new TranslationRequest { RequestId = requestId, Source = line, LockedElementMatches = locks });
                        Console.WriteLine("{0}\t{1}\t{2}\t{3}", number, result.TranslationState.State, result.TranslationState.SubState, result.Target);

                        foreach (SuggestionResult suggestion in provider.Suggest(new SuggestionRequest { RequestId = requestId, Source = line, LockedElementMatches = locks, ProviderMaxResults = 3 }))
                        {
                            Console.WriteLine("\tsuggestion\t{0}\t{1}", suggestion.TranslationState.State, suggestion.Target);
                        }
                    }
                    catch (ArgumentException e)
                    {
                        Console.WriteLine("{0}\trefused: {1}", number, e.Message);
                    }
                }
            }

            return 0;
        }
    }
}
