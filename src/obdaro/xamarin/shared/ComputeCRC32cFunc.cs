namespace obdaro.xamarin.shared
{
	/// <summary>
	/// Computes the CRC-32C checksum of a whole file.
	/// </summary>
	public delegate long ComputeCRC32cFunc(byte[] data);
}
