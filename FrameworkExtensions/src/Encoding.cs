/*
 * Contracts for encoding to and decoding from an IDataStream, for cloning, and for byte order.
 */
namespace FrameworkExtensions
{
	public interface IEncodable
	{
		bool HasData { get; }
		void Encode(IDataStream stream);
		void Decode(IDataStream stream, int limit);
	}

	public interface ICloneable<T>
	{
		T Clone(bool copyData);
	}

	public enum ByteOrder
	{
		BigEndian = 0,
		LittleEndian
	}
}
