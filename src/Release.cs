/*
 * The release record that InstallAsync downloads by: one entry per numbered part (part-000.bin,
 * part-001.bin, ...), its size in bytes and its SHA-256 in lowercase hex. The sizes add up to the
 * 733496837 bytes that the progress maths divides by, and the parts joined in order have the
 * payload digest that InstallAsync checks; no other split follows from those, so the payload is
 * one part.
 */
internal static class Release
{
    internal static readonly long[] PartSizes = { 733496837L };
    internal static readonly string[] PartHashes = { "258bd7b75c464e8f30df16437390f1b88d63c190dd01d65dfda4632d03723cf7" };
}
