/*
 * A language entry whose equality and hash use only Code, so entries sharing a code are treated as
 * the same.
 */
namespace DraneLix.DTO;

public class LanguageInfo
{
	public string Code { get; set; } = string.Empty;
	public string DisplayName { get; set; } = string.Empty;
	public string NativeName { get; set; } = string.Empty;

	public LanguageInfo()
	{
	}

	public LanguageInfo(string code, string displayName, string nativeName)
	{
		Code = code;
		DisplayName = displayName;
		NativeName = nativeName;
	}

	public override string ToString()
	{
		// Show native name if available, otherwise the display name
		return !string.IsNullOrEmpty(NativeName) ? NativeName : DisplayName;
	}

	public override bool Equals(object? obj)
	{
		return obj is LanguageInfo other && Code == other.Code;
	}

	public override int GetHashCode()
	{
		return Code.GetHashCode();
	}
}
