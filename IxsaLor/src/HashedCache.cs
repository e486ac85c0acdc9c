using FrameworkExtensions;
using System;
using System.Collections.Generic;

namespace IxsaLor
{
	public class HashedCache<T>: Encodable, IEncodable where T: IEncodable, new()
	{
		private readonly byte OuterVersion = 4;
		private byte InnerVersion;
		private UInt32 ProductHash;

		public HashedCache(byte elementEncodingVersion, UInt32 productHash, IList<T> collection = null)
		{
			InnerVersion = elementEncodingVersion;
			ProductHash = productHash;
			// Elements go into a fresh list, so adding to or removing from the caller's list later
			// leaves Collection unchanged.
			Collection = new List<T>();
			if (collection != null)
				foreach (var element in collection)
					Collection.Add(element);
		}

		public IList<T> Collection { get; set; }
		public bool HasData => true;

		public void Encode(IDataStream stream)
		{
			Encode(stream, OuterVersion);
			Encode(stream, InnerVersion);
			EncodeAndFilter(stream, Obfuscate, working =>
			{
				Encode(working, (byte)ElementCode.ProductHash, ProductHash);
				Encode(working, (byte)ElementCode.Collection, Collection);
			});
		}

		private enum ElementCode { ProductHash = 1, Collection }

		public void Decode(IDataStream stream, int limit)
		{
			byte outer, inner;
			// Stays 0 if the body has no ProductHash element, so the final check then fails unless
			// ProductHash is 0.
			var hashValue = 0u;

			// Encodable data format
			Decode(stream, out outer);
			Decode(stream, out inner);

			// Check version number
			if (outer != OuterVersion || inner != InnerVersion)
				throw new Exception("Encoding is not supported");

			// Decode filtered data
			FilterAndDecode(stream, limit, Obfuscate, (working, workingLimit) =>
			{
				Decode(working, workingLimit, (id, elementLimit) =>
				{
					switch ((ElementCode)id)
					{
						case ElementCode.ProductHash:
							Decode(working, elementLimit, ref hashValue);
							break;
						case ElementCode.Collection:
							Decode(working, elementLimit, Collection);
							break;
						default:
							// Unknown element ids are skipped by moving the cursor to that
							// element's end.
							working.Cursor = elementLimit;
							break;
					}

					Diagnostics.Assert(working.Cursor == elementLimit);
				});
			});

			if (hashValue != ProductHash)
				throw new Exception("Hash value does not match");
		}

		/// <summary>
		/// The same function is the filter for both EncodeAndFilter and FilterAndDecode, keyed by
		/// ProductHash.
		/// </summary>
		private IList<byte> Obfuscate(IList<byte> input)
		{
			var result = input.ToArray();
			result.Obfuscate(ProductHash);
			return result;
		}
	}

}
