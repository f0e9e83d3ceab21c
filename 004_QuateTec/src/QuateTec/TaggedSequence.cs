namespace QuateTec
{
	/// <summary>
	/// A sequence whose tag is taken from the data instead of being fixed by its type.
	/// </summary>
	internal sealed class TaggedSequence : Sequence
	{
		[System.ThreadStatic]
		internal static TagByte DecodedTag;
		private readonly TagByte tag;

		/// <summary>
		/// ReadTag runs before the base constructor, so the tag is held in a per-thread static field
		/// and read back here.
		/// </summary>
		internal TaggedSequence(byte[] data, ref int pos, MibNodes nodes) : base(ReadTag(data, pos), ref pos, nodes)
		{
			this.tag = DecodedTag;
		}

		private static byte[] ReadTag(byte[] data, int pos)
		{
			DecodedTag = (TagByte)data[pos];
			// Moves the read position past the tag byte.
			Sequence.hn++;
			return data;
		}

		internal TaggedSequence(TagByte tag)
		{
			this.tag = tag;
		}

		internal override TagByte TagByte
		{
			get { return this.tag; }
		}
	}
}
