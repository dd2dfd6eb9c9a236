namespace Sytato.Utility
{
	/// <summary>
	/// The return type of a generic method that has nothing to return.
	/// </summary>
	public struct VoidType
	{
		public static readonly VoidType Value = new VoidType();
	}
}
