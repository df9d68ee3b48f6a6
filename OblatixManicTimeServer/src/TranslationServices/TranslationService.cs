using System.Collections.Concurrent;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.TranslationServices;

/// <summary>
/// The UI strings of one language, by key.
/// </summary>
public class Translation
{
	public Translation(IReadOnlyDictionary<string, string> mapper) => Mapper = mapper;

	public IReadOnlyDictionary<string, string> Mapper { get; }
}

/// <summary>
/// Loads the UI strings that ship with the program (embedded Translation.{language}.json files).
/// </summary>
public class TranslationService
{
	private readonly ConcurrentDictionary<string, Translation> _translations = new();

	/// <summary>
	/// The strings of a language without the invoice strings, which the shipped files do not hold.
	/// </summary>
	public Task<Translation> GetTranslationWithoutInvoice(string language, CancellationToken cancellationToken = default)
	{
		return Task.FromResult(_translations.GetOrAdd(language, Load));
	}

	private static Translation Load(string language)
	{
		using var stream = typeof(TranslationService).Assembly.GetManifestResourceStream($"Translation.{language}.json")
			?? throw new NotFoundException($"No translation for '{language}'.");
		using var reader = new StreamReader(stream);
		return new Translation(JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd())!);
	}
}
