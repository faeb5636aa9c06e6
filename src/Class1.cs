/*
 * Packs files into one gzip-compressed archive and unpacks such archives again. Each file is read
 * whole into a SerializeFileInfo holding a relative name and its bytes. The list of these is
 * written with BinaryFormatter into a MemoryStream, rewound, and handed to a CreateCompressFile
 * overload, which gzips it either to a file on disk or to a returned MemoryStream. Decompression
 * runs the other way: it inflates the gzip data into memory, deserializes it through
 * FileListBinder, and writes each entry under a target directory. CompressUpdate gathers files
 * with getFilesByPath, whose filtering reads the public static fields, so those fields must be set
 * before the call.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace PrilaRo.NoCompress
{
    public class GZipCompress
    {
        /// <summary>
        /// Private, so the class is used only through its static members.
        /// </summary>
        private GZipCompress()
        {
        }

        /// <summary>
        /// 文件压缩
        /// </summary>
        /// <param name="fileName">名称：绝对路径</param>
        /// <param name="dirPath">压缩目录:</param>
        /// <param name="searchPattern">文件类型，如果 "searchPattern" 无效，则返回错误消息。</param>
        /// <returns>null为压缩成功,string为失败</returns>
        public static string Compress(string dirPath, string fileName, string searchPattern)
        {
            // Any failure in reading, serializing or writing becomes a returned message instead of
            // an exception, so callers must check for a non-null result.
            try
            {
                // The trailing separator lets the Replace below strip it as well. For example,
                // "C:\data" becomes "C:\data\", and the file "C:\data\a.txt" is stored as
                // "\a.txt".
                if (!dirPath.EndsWith("\\"))
                {
                    dirPath += '\\';
                }
                List<SerializeFileInfo> list = new List<SerializeFileInfo>();
                // With a pattern and no SearchOption, GetFiles lists only the top directory, so
                // files in subdirectories are not packed.
                string[] files = Directory.GetFiles(dirPath, searchPattern);
                foreach (var file in files)
                {
                    byte[] buffer = File.ReadAllBytes(file);
                    // The leading backslash makes every name rooted, because DeSerializeFiles
                    // appends the name directly to the target directory.
                    SerializeFileInfo fi = new SerializeFileInfo(@"\" + file.Replace(dirPath, ""), buffer);
                    list.Add(fi);
                }
                IFormatter formater = new BinaryFormatter();
                using (Stream fs = new MemoryStream())
                {
                    formater.Serialize(fs, list);
                    // The stream must be rewound because CreateCompressFile reads from the current
                    // position. At the end of the stream it would read nothing and write an empty
                    // archive.
                    fs.Position = 0;
                    CreateCompressFile(fs, fileName);
                }
                return null;
            }
            catch (Exception ex)
            {
                return "压缩发生错误:" + ex.Message;
            }
        }


        /// <summary>
        /// 文件压缩可变长
        /// </summary>
        /// <param name="para">所有参数（两两为一组）,第一个参数为文件目录或绝对文件路径，第二个参数为子目录过滤或文件路径</param>
        /// <returns>压缩后的文件流 压缩失败 返回 null</returns>
        public static MemoryStream CompressMult(params string[] para)
        {
            // Arguments are used in pairs. An odd count throws here, outside the try, so this is
            // the one failure that reaches the caller instead of returning null.
            if (para.Length % 2 != 0)
            {
                throw new Exception();
            }
            try
            {
                List<SerializeFileInfo> list = new List<SerializeFileInfo>();
                for (int i = 0, j = para.Length; i < j; i += 2)
                {
                    string dirPath = para[i];
                    string fileName = para[i + 1];
                    // When the first item of a pair is an existing file, the second item is used
                    // unchanged as its entry name. For example, ("C:\a\x.dll", "\bin\x.dll")
                    // stores one entry named "\bin\x.dll", so the caller supplies the leading
                    // backslash.
                    if (File.Exists(dirPath))
                    {
                        //当前为文件路径
                        byte[] buffer = File.ReadAllBytes(dirPath);
                        SerializeFileInfo fi = new SerializeFileInfo(fileName, buffer);
                        list.Add(fi);
                        continue;
                    }
                    // Otherwise the pair is a directory and a search pattern, handled as in
                    // Compress.
                    if (!dirPath.EndsWith("\\"))
                    {
                        dirPath += '\\';
                    }
                    string[] files = Directory.GetFiles(dirPath, fileName);
                    foreach (var file in files)
                    {
                        byte[] buffer = File.ReadAllBytes(file);
                        SerializeFileInfo fi = new SerializeFileInfo(@"\" + file.Replace(dirPath, ""), buffer);
                        list.Add(fi);
                    }
                }


                IFormatter formater = new BinaryFormatter();
                using (Stream fs = new MemoryStream())
                {
                    formater.Serialize(fs, list);
                    fs.Position = 0;
                    // The returned MemoryStream is created inside CreateCompressFile and rewound
                    // to 0. Disposing fs does not touch it, so the caller owns it.
                    return CreateCompressFile(fs);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 压缩更新包
        /// </summary>
        /// <param name="dirPath">文件跟路径（不要包含SNExam）</param>
        /// <param name="fileName">更新包名称</param>
        public static void CompressUpdate(string dirPath, string fileName)
        {

            // A trailing backslash is removed here, the reverse of Compress. getFilesByPath cuts
            // names as file.Substring(parentDir.Length), so they then start with "\".
            if (dirPath.Substring(dirPath.Length - 1) == "\\")
            {
                dirPath = dirPath.Substring(0, dirPath.Length - 1);
            }
            List<SerializeFileInfo> list = new List<SerializeFileInfo>();
            // With an empty pathPre, entries are named relative to dirPath, for example
            // "\default.aspx".
            getFilesByPath(dirPath, dirPath, "", list);

            //更新bin目录
            getFilesByPath("F:\\Exam\\Exam\\binout\\join\\PrilaRoCom_Secure", "F:\\Exam\\Exam\\binout\\join\\PrilaRoCom_Secure", "bin", list);

            //加载公共目录,js文件
            mustFile = true;
            // mustFile is true only for this call, so excludeFile is not applied to these files.
            // parentDir is the parent of the js folder, so names come out as "\js\...".
            getFilesByPath("F:\\Exam\\ExamPublic\\js", "F:\\Exam\\ExamPublic", "", list);
            // mustFile is shared static state read by getFilesByPath. Resetting it makes any later
            // call filter by excludeFile again.
            mustFile = false;

            // Unlike Compress, this method has no try, so I/O or serialization errors reach the
            // caller.
            IFormatter formater = new BinaryFormatter();
            using (Stream fs = new MemoryStream())
            {
                formater.Serialize(fs, list);
                fs.Position = 0;
                CreateCompressFile(fs, fileName);
            }
        }

        /// <summary>
        /// 获取更新目录下的文件（不要.cs后缀文件,否则显示会出错）
        /// </summary>
        /// <param name="dirPath">文件路径</param>
        /// <param name="parentDir">更路径</param>
        /// <param name="pathPre">路径前缀</param>
        /// <param name="list">生成的序列文件</param>
        private static void getFilesByPath(string dirPath, string parentDir, string pathPre, List<SerializeFileInfo> list)
        {
            //加载update目录下指定的sql文件，
            //不压缩.cs文件
            string[] files = Directory.GetFiles(dirPath);
            foreach (var file in files)
            {

                // This lowercased copy, relative to parentDir, is used only for the tests below.
                // For example, parentDir "C:\site" and the file "C:\site\Bin\A.dll" give
                // "\bin\a.dll".
                string subPath = file.Substring(parentDir.Length).ToLower();
                // IndexOf(...) == 0 is a prefix test, so any path starting with "\bin", such as
                // "\binx\...", takes this branch.
                if (subPath.IndexOf("\\bin") == 0)
                {
                    // Takes the part after the last backslash, such as "a.dll".
                    string binFileName = subPath.Substring(subPath.LastIndexOf("\\") + 1);
                    // A bin file is kept only when its whole name is one of the comma-separated
                    // txtBinFile names.
                    if (("," + txtBinFile.ToLower() + ",").IndexOf("," + binFileName + ",") < 0)
                    {
                        // For example, txtBinFile "A.dll,b.dll" becomes ",a.dll,b.dll,", which
                        // contains ",a.dll," but not ",ab.dll,".
                        continue;
                    }
                }
                else if (subPath.IndexOf("\\update") == 0)
                {
                    if (subPath != "\\update\\" + currentSqlFile.ToLower())
                    {
                        continue;
                    }
                }
                else if (subPath == "\\system\\makeupdate.aspx"
                || subPath.EndsWith("\\thumbs.db")
                || File.GetLastWriteTime(file) < minDate
                || file.Substring(file.Length - 7) == ".csproj"
                || file.Substring(file.Length - 12) == ".csproj.user"
                || file.Substring(file.Length - 7) == ".config"
                || file.Substring(file.Length - 12) == ".publish.xml"
                || subPath.IndexOf("\\jsfile") == 0 || subPath.IndexOf("\\obj") == 0
                || subPath.IndexOf("\\userfiles") == 0
                || subPath.IndexOf("\\properties") == 0)
                {
                    // This skips files last written before minDate, plus listed pages, folders and
                    // project or config files. The extension checks use the original path, not the
                    // lowercased subPath.
                    continue;
                }


                // The test runs on the lowercased subPath, so ".CS" is skipped as well.
                if (subPath.EndsWith(".cs"))
                {
                    //cs文件不压缩
                    continue;
                }

                // Each excludeFile entry is a case-insensitive prefix of the relative path, so it
                // needs a leading backslash. For example, "\images" excludes both "\images\a.png"
                // and "\imagesold\b.png".
                if (!mustFile && excludeFile != null)
                {
                    bool exists = false;
                    for (int i = 0, j = excludeFile.Length; i < j; i++)
                    {
                        if (subPath.ToLower().IndexOf(excludeFile[i].ToLower()) == 0)
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (exists)
                    {
                        continue;
                    }
                }

                byte[] buffer = File.ReadAllBytes(file);
                SerializeFileInfo fi = null;
                // The name is recomputed from the unlowered path, so stored entries keep their
                // original case.
                subPath = file.Substring(parentDir.Length);
                if (pathPre.Length == 0)
                {
                    fi = new SerializeFileInfo(subPath, buffer);
                }
                else
                {
                    // For example, with pathPre "bin" the file "\x.dll" is stored as "\bin\x.dll".
                    fi = new SerializeFileInfo(@"\" + pathPre + subPath, buffer);
                }
                list.Add(fi);
            }
            string[] dirs = Directory.GetDirectories(dirPath);
            foreach (var dir in dirs)
            {
                // Recursion keeps the same parentDir, so names stay relative to the top directory.
                // It passes an empty pathPre, so a prefix applies only to files directly inside
                // the first directory.
                getFilesByPath(dir, parentDir, "", list);
            }
        }

        /// <summary>
        /// 文件解压
        /// </summary>
        /// <param name="fileName">压缩文件的绝对路径</param>
        /// <param name="dirPath">解压缩到的目录</param>
        /// <param name="specFile">指定要解压的文件</param>
        public static void DeCompress(string fileName, string dirPath, string specFile)
        {
            // The archive file is opened read-only and closed once extraction finishes.
            using (Stream fs = File.OpenRead(fileName))
            {
                DeCompress(fs, dirPath, specFile);
            }
        }
        /// <summary>
        /// 文件解压
        /// </summary>
        /// <param name="source">流</param>
        /// <returns></returns>
        public static List<SerializeFileInfo> DeCompress(Stream source)
        {
            using (Stream ms = new MemoryStream())
            {
                // leaveOpen is true, so the caller's source stream stays open. The loop reads
                // until Read returns 0, so the whole archive is inflated into memory before
                // deserializing.
                using (GZipStream reader = new GZipStream(source, CompressionMode.Decompress, true))
                {
                    byte[] buffer = new byte[4096];
                    int readLen = 0;
                    while ((readLen = reader.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        ms.Write(buffer, 0, readLen);
                    }
                }
                ms.Flush();
                // The stream is rewound so the formatter reads from the start of the inflated
                // data.
                ms.Position = 0;
                IFormatter formatter = new BinaryFormatter();
                // The binder limits which types the formatter will create. Any other type in the
                // data makes Deserialize throw.
                formatter.Binder = new FileListBinder();
                // Returns the entries without writing anything to disk.
                return (List<SerializeFileInfo>)formatter.Deserialize(ms);
            }
        }
        /// <summary>
        /// 文件解压
        /// </summary>
        /// <param name="source">流</param>
        /// <param name="dirPath">解压缩到的目录</param>
        /// <param name="specFile">指定要解压的文件</param>
        public static void DeCompress(Stream source, string dirPath, string specFile)
        {
            using (Stream ms = new MemoryStream())
            {
                using (GZipStream reader = new GZipStream(source, CompressionMode.Decompress, true))
                {
                    byte[] buffer = new byte[4096];
                    int readLen = 0;
                    while ((readLen = reader.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        ms.Write(buffer, 0, readLen);
                    }
                }
                ms.Flush();
                ms.Position = 0;
                // The inflated data is already rewound, so DeSerializeFiles reads the list from
                // its start.
                DeSerializeFiles(ms, dirPath, specFile);
            }
        }
        private static void DeSerializeFiles(Stream s, string dirPath, string specFile)
        {
            IFormatter formatter = new BinaryFormatter();
            formatter.Binder = new FileListBinder();
            List<SerializeFileInfo> list = (List<SerializeFileInfo>)formatter.Deserialize(s);
            // Normalizing to backslashes and dropping a trailing one means dirPath plus a rooted
            // name gives one separator. For example, "D:/out/" and "\js\a.js" give
            // "D:\out\js\a.js".
            dirPath = dirPath.Replace('/', '\\');
            if (dirPath[dirPath.Length - 1] == '\\')
            {
                dirPath = dirPath.Substring(0, dirPath.Length - 1);
            }
            // The trailing backslash keeps the prefix check below from accepting a sibling such as
            // "D:\outside".
            string rootPath = Path.GetFullPath(dirPath + "\\");
            foreach (var item in list)
            {
                // A non-empty specFile extracts only the entry whose stored name matches it
                // ignoring case, leading backslash included.
                if (specFile.Length > 0 && item.FileName.ToLower() != specFile.ToLower())
                {
                    continue;
                }
                string filePath = dirPath + item.FileName;
                // Any entry whose full path resolves outside rootPath, such as "\..\x.txt", is
                // skipped without error.
                if (!Path.GetFullPath(filePath).StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string path = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // FileMode.Create overwrites an existing file.
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(item.FileBuffer, 0, item.FileBuffer.Length);
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// The whole source is read in one Read call into a buffer of source.Length, so the source
        /// must be seekable and positioned at 0. A short read throws ApplicationException.
        /// </summary>
        private static MemoryStream CreateCompressFile(Stream source)
        {
            MemoryStream destination = new MemoryStream();
            // leaveOpen true keeps destination usable after the GZipStream is disposed. Disposal
            // writes the gzip footer, and only then is the position reset for the caller.
            using (GZipStream gzip = new GZipStream(destination, CompressionMode.Compress, true))
            {
                byte[] buffer = new byte[source.Length];
                int readLen = source.Read(buffer, 0, buffer.Length);
                if (readLen != buffer.Length)
                {
                    throw new ApplicationException();
                }
                gzip.Write(buffer, 0, buffer.Length);
            }
            destination.Position = 0;
            return destination;
        }
        /// <summary>
        /// Streams the source in 4096-byte chunks. Disposing the GZipStream finishes the gzip data
        /// and also closes the file stream, since leaveOpen is not set.
        /// </summary>
        private static void CreateCompressFile(Stream source, string destinationName)
        {
            using (Stream destination = new FileStream(destinationName, FileMode.Create
                , FileAccess.Write))
            {
                using (GZipStream writer = new GZipStream(destination, CompressionMode.Compress))
                {
                    byte[] buffer = new byte[4096];
                    int readLen = 0;
                    while ((readLen = source.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        writer.Write(buffer, 0, readLen);
                    }
                }
            }

        }

        /// <summary>
        /// 只允许反序列化文件列表相关的类型
        /// </summary>
        private sealed class FileListBinder : SerializationBinder
        {
            /// <summary>
            /// The check compares only typeName against the FullName of the three listed types and
            /// ignores assemblyName. Any other type throws SerializationException, which stops
            /// deserialization.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type[] allowed = new Type[] { typeof(List<SerializeFileInfo>), typeof(SerializeFileInfo), typeof(SerializeFileInfo[]) };
                foreach (Type type in allowed)
                {
                    if (type.FullName == typeName)
                    {
                        return type;
                    }
                }
                throw new SerializationException("不允许的类型:" + typeName);
            }
        }

        /// <summary>
        /// 获取文件的最少更新日期（文件小于此日期则不更新）
        /// </summary>
        public static DateTime minDate = DateTime.Parse("2000-01-01");


        /// <summary>
        /// bin文件过滤
        /// </summary>
        public static string txtBinFile = "";


        /// <summary>
        /// 当前的SQL文件名
        /// </summary>
        public static string currentSqlFile = "";

        /// <summary>
        /// 不压缩的文件
        /// </summary>
        public static string[] excludeFile;

        /// <summary>
        /// 必要文件 需要加载
        /// </summary>
        public static bool mustFile = false;
    }


    /// <summary>
    /// BinaryFormatter requires the type to be marked [Serializable]. It stores the private fields
    /// by name, so renaming them would keep existing archives from being read.
    /// </summary>
    [Serializable]
    public class SerializeFileInfo
    {
        private string fileName;

        private byte[] fileBuffer;

        /// <summary>
        /// Stores the given array reference as it is. The shown code does not copy it.
        /// </summary>
        public SerializeFileInfo(string name, byte[] buffer)
        {
            this.fileName = name;
            this.fileBuffer = buffer;
        }

        public string FileName
        {
            get { return fileName; }
        }

        public byte[] FileBuffer
        {
            get { return fileBuffer; }
        }

    }


}
