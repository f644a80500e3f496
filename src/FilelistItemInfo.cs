//资源文件列表类
public class FilelistItemInfo
{
    public string _path;				//文件相对路径
    public int _size;					//文件大小
    /// <summary>
    /// Held as long so an unsigned 32-bit checksum never turns negative.
    /// </summary>
    public long _crc32;				//文件crc校验码

}
