/*
 * Three compression levels, each labelled with a readable Description attribute.
 */
using System.ComponentModel;

internal enum CompressionLevel
{
    [Description("Low/Normal level compression")]
    Low,
    [Description("Medium level compression")]
    Medium,
    [Description("High level compression, slow")]
    High,
}
