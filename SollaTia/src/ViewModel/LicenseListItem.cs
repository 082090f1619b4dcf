namespace SollaTia.ViewModel;

using System;

using SollaTia.Properties;

/// <summary>
/// Represents a license list item.
/// </summary>
// ReSharper disable once CheckNamespace
public readonly struct LicenseListItem
{
	/// <summary>
	/// Initializes a new instance with default values.
	/// </summary>
	public LicenseListItem()
	{
	}

	/// <summary>
	/// Gets or inits the type.
	/// </summary>
	/// <value>The type.</value>
	public string? Type { get; init; }

	/// <summary>
	/// Gets or inits the owner.
	/// </summary>
	/// <value>The owner.</value>
	public string? Owner { get; init; }

	/// <summary>
	/// Gets or inits the license id.
	/// </summary>
	/// <value>The license id.</value>
	public string? LicenseId { get; init; }

	/// <summary>
	/// Gets or inits the seats.
	/// </summary>
	/// <value>The seats.</value>
	public string? Seats { get; init; }

	/// <summary>
	/// Gets or inits the valid until.
	/// </summary>
	/// <value>The valid until.</value>
	public string? ValidUntil { get; init; }

	/// <summary>
	/// Gets or inits the key.
	/// </summary>
	/// <value>The key.</value>
	public string? Key { get; init; }

	/// <summary>
	/// Gets the status, gets Valid for not expired, else Expired.
	/// </summary>
	/// <value>The status.</value>
	public string Status => IsExpired ? Resources.xstrExpired : Resources.xstrValid;

	/// <summary>
	/// Gets a value indicating whether this instance is active.
	/// </summary>
	/// <value>Always <c>false</c>.</value>
	public bool IsActive => false;

	/// <summary>
	/// Gets or inits a value indicating whether this instance is expired.
	/// </summary>
	/// <value><c>true</c> if this instance is expired; otherwise, <c>false</c>.</value>
	public bool IsExpired { get; init; }

	/// <summary>
	/// Gets a value indicating whether this instance is overlay.
	/// Maintenance and SeatAddon overly license others.
	/// </summary>
	/// <value><c>true</c> if this instance is overlay; otherwise, <c>false</c>.</value>
	public bool IsOverlay => Type is not null && (Type.Equals("Maintenance", StringComparison.Ordinal) ||
				   Type.Equals("SeatAddon", StringComparison.Ordinal));

	/// <summary>
	/// Gets or inits a value indicating whether this license is effective. The overlay determines whether other license are effective.
	/// </summary>
	/// <value><c>true</c> if this instance is effective; otherwise, <c>false</c>.</value>
	public bool IsEffective { get; init; }
}
