/*
 * Holds one language's translations, loaded from an embedded YAML resource whose fields map onto
 * this class, and turns English text into that language.
 */
using YamlDotNet.Serialization;

namespace CreatureLevelControl;

public class LocalizationWrapper
{
	private static LocalizationWrapper instance = new LocalizationWrapper();
	
	public string language = "English";
	
	public Dictionary<string, string> creatureGender = null!;
	public Dictionary<string, Dictionary<string, string>> genderedTranslations = null!;
	public Dictionary<string, string> translations = null!;

	/// <summary>
	/// Replaces the whole instance when the resource for the language exists; otherwise the
	/// previously loaded language stays active.
	/// </summary>
	public static void LoadLanguage(string language)
	{
		Stream? contents = Assembly.GetExecutingAssembly().GetManifestResourceStream("CreatureLevelControl.languages." + language + ".yml");
		if (contents != null)
		{
			instance = new DeserializerBuilder().Build().Deserialize<LocalizationWrapper>(new StreamReader(contents));
		}
	}
	
	public static string getTranslation(string textEnglish, string? creatureName = null) => instance.getTranslationInternal(textEnglish, creatureName);

	/// <summary>
	/// A % in the translated text is replaced by the creature name, which is translated first.
	/// </summary>
	private string getTranslationInternal(string textEnglish, string? creatureName)
	{
		string text = getTranslationWithoutReplacing(textEnglish, creatureName);
		if (creatureName != null)
		{
			creatureName = getTranslationWithoutReplacing(creatureName, null);
			text = text.Replace("%", creatureName);
		}

		return text;
	}

	private string getTranslationWithoutReplacing(string textEnglish, string? creatureName)
	{
		if (language == "English")
		{
			return textEnglish;
		}

		// Plain translations win; gendered ones apply only when a creature name is given and both
		// its gender and a form for that gender are found, else the English text is returned.
		if (translations.TryGetValue(textEnglish, out string translation))
		{
			return translation;
		}

		if (creatureName != null && genderedTranslations.TryGetValue(textEnglish, out Dictionary<string, string> genderedTranslation) && creatureGender.TryGetValue(creatureName, out string gender) && genderedTranslation.TryGetValue(gender, out translation))
		{
			return translation;
		}

		return textEnglish;
	}
}
