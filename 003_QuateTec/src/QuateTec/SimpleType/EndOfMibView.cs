using System;

namespace QuateTec.SimpleType
{
  /// <summary>
  /// Implement the endOfMibView value.
  /// </summary>
  [Serializable]
  public class EndOfMibView : SimpleTaggedType
  {
    /// <summary>
    /// The tag is what tells this marker apart from other values of the same empty shape.
    /// </summary>
    internal override AsnTag Tag => global::AsnTag.EndOfMibView;
    internal EndOfMibView(byte[] b, ref int index) : base(b, ref index)
    {
    }

    /// <summary>
    /// The default constructor.
    /// </summary>
    public EndOfMibView()
    {
    }

    /// <summary>
    /// The copy carries no content because this value has no payload, so a fresh instance is
    /// equivalent.
    /// </summary>
    internal override TaggedType CreateCopy() => new EndOfMibView();
  }
}
