/*
 * Reads the time a photo was taken from its EXIF sub-IFD through MetadataExtractor, and returns
 * null for any file that is not a readable image or has no such date.
 */
using System;
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace FileRenamer
{
    // 사진 찍은 시각. Mono의 libgdiplus는 EXIF를 못 읽으므로 MetadataExtractor로.
    static class Exif
    {
        public static DateTime? Taken(string path)
        {
            try
            {
                using (var s = File.OpenRead(Paths.ToLong(path)))
                {
                    var d = ImageMetadataReader.ReadMetadata(s).OfType<ExifSubIfdDirectory>().FirstOrDefault();
                    // The original capture time is used first. The digitized time is tried only
                    // when the original tag is missing or cannot be parsed.
                    if (d != null && (d.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out DateTime t)
                        || d.TryGetDateTime(ExifDirectoryBase.TagDateTimeDigitized, out t))) return t;
                }
            }
            catch { }   // 그림이 아니거나 읽을 수 없음
            return null;
        }
    }
}
