namespace AutoMate.Triggers
{
	/// <summary>
	/// The edition of the host, which the host sets on the library.
	/// </summary>
	public enum HostSuite
	{
		Standard,
		Premium
	}
}
