namespace Apartments.Models;

/// <summary>A contact entry with its number, display name, online state and favourite flag.</summary>
internal sealed record Contact(Int64 No, String Name, Boolean Online, Boolean Favorite)
{
	/// <summary>
	/// Only the name is returned, so anything that formats a Contact as text shows just its name.
	/// </summary>
	public override String ToString()
	{
		return Name;
	}
}
