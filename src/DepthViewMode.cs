/// <summary>
/// Two choices: separate readers per source, or one multi-source reader.
/// </summary>
public enum DepthViewMode
{
    SeparateSourceReaders,
    MultiSourceReader
}
