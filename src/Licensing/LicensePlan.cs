namespace JalroLia.Core.Licensing;

/// <summary>Which billing plan an activation code was issued for.</summary>
public enum LicensePlan { Monthly, Annual, Trial }
