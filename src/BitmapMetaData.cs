using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

#pragma warning disable 168  // The variable is declared but never used
#pragma warning disable 162  // Unreachable code
#pragma warning disable 164  // This label has not been referenced
#pragma warning disable 219  // The variable is assigned but its value is never used

namespace Ixvera.IFace.Bmmi
{
    /// <summary>
    /// Contains all the meta information of a bitmap (excluding the bitmap data itself).
    /// </summary>
    public class BitmapInfo
    {
        /// <summary>
        /// The component that created this bitmap.
        /// </summary>
        public BitmapType Type { get; set; }

        /// <summary>
        /// The width of the bitmap in pixels.
        /// </summary>
        public int PixelWidth { get; set; }

        /// <summary>
        /// The height of the bitmap in pixels.
        /// </summary>
        public int PixelHeight { get; set; }

        /// <summary>
        /// The horizontal resolution of the bitmap in dpi.
        /// </summary>
        public int ResolutionX { get; set; }

        /// <summary>
        /// The vertical resolution of the bitmap in dpi.
        /// </summary>
        public int ResolutionY { get; set; }

        /// <summary>
        /// The identifier supplied by the producer.
        /// </summary>
        public int ExternalId { get; set; }

        /// <summary>
        /// Whether the bitmap contains sensitive data.
        /// </summary>
        public bool Sensitive { get; set; }

        /// <summary>
        /// The bitmap identifier.
        /// </summary>
        public int BitmapId { get; set; }

        /// <summary>
        /// The identifier of the rip unit that this bitmap came into
        /// the system from.
        /// </summary>
        public string RipUnitId { get; set; } = "";

        /// <summary>
        /// The size of the (fully accessible) bitmap in bytes.
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// The size of the compressed bitmap in bytes.
        /// </summary>
        public int SizeCompressed { get; set; }

        /// <summary>
        /// The available thumbnails of the bitmap; size is 0 if there are
        /// no thumbnails at all.
        /// </summary>
        public List<ThumbnailInfo> Thumbnails { get; set; }
            = new List<ThumbnailInfo>();

        /// <summary>
        /// Leaves RipUnitId as "" and Thumbnails as an empty list, never null. Encode asserts that
        /// Thumbnails is not null.
        /// </summary>
        public BitmapInfo()
        {
        }

        /// <summary>
        /// Deep copy. Every ThumbnailInfo is duplicated, so changing the copy's thumbnails leaves
        /// orig untouched. If orig.Thumbnails is null, the copy keeps its own empty list rather
        /// than null.
        /// </summary>
        public BitmapInfo(BitmapInfo orig)
        {
            this.Type = orig.Type;
            this.PixelWidth = orig.PixelWidth;
            this.PixelHeight = orig.PixelHeight;
            this.ResolutionX = orig.ResolutionX;
            this.ResolutionY = orig.ResolutionY;
            this.ExternalId = orig.ExternalId;
            this.Sensitive = orig.Sensitive;
            this.BitmapId = orig.BitmapId;
            this.RipUnitId = orig.RipUnitId;
            this.Size = orig.Size;
            this.SizeCompressed = orig.SizeCompressed;
            if (orig.Thumbnails != null) {
                this.Thumbnails =
                    new List<ThumbnailInfo>(orig.Thumbnails.Count);
                foreach (var element in orig.Thumbnails) {
                    ThumbnailInfo newElement = new ThumbnailInfo(element);
                    this.Thumbnails.Add(newElement);
                }
            }
        }

        /// <summary>
        /// Combines the fields by XOR, the thumbnail list through its entries, so equal values
        /// hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 0;
            result ^= Type.GetHashCode();
            result ^= PixelWidth.GetHashCode();
            result ^= PixelHeight.GetHashCode();
            result ^= ResolutionX.GetHashCode();
            result ^= ResolutionY.GetHashCode();
            result ^= ExternalId.GetHashCode();
            result ^= Sensitive.GetHashCode();
            result ^= BitmapId.GetHashCode();
            // Null is allowed when hashing, even though the initializer sets "". A null RipUnitId
            // simply contributes nothing.
            if (RipUnitId != null) {
                result ^= RipUnitId.GetHashCode();
            }
            result ^= Size.GetHashCode();
            result ^= SizeCompressed.GetHashCode();
            if (Thumbnails != null) {
                foreach (var element in Thumbnails) {
                    result ^= element?.GetHashCode() ?? 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the == operator below, so Equals and == always agree.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is BitmapInfo &&
                this == (BitmapInfo)obj;
        }

        /// <summary>
        /// Two null references are equal. A null compared with a non-null value is never equal. All
        /// other cases compare field by field.
        /// </summary>
        public static bool operator == (BitmapInfo lhs, BitmapInfo rhs)
        {
            if (ReferenceEquals(lhs, rhs)) {
                return true;
            }
            if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null)) {
                return false;
            }
            bool result = true;
            result &= lhs.Type == rhs.Type;
            result &= lhs.PixelWidth == rhs.PixelWidth;
            result &= lhs.PixelHeight == rhs.PixelHeight;
            result &= lhs.ResolutionX == rhs.ResolutionX;
            result &= lhs.ResolutionY == rhs.ResolutionY;
            result &= lhs.ExternalId == rhs.ExternalId;
            result &= lhs.Sensitive == rhs.Sensitive;
            result &= lhs.BitmapId == rhs.BitmapId;
            // String == compares by value and is ordinal.
            result &= lhs.RipUnitId == rhs.RipUnitId;
            result &= lhs.Size == rhs.Size;
            result &= lhs.SizeCompressed == rhs.SizeCompressed;
            // Both lists must be null or both non-null. A null list never equals an empty list.
            result &= (lhs.Thumbnails == null && rhs.Thumbnails == null) ||
                (lhs.Thumbnails != null && rhs.Thumbnails != null);
            if (result) {
                if (lhs.Thumbnails != null) {
                    // Thumbnails compare in order. The same items in a different order count as
                    // different.
                    result &= lhs.Thumbnails.Count == rhs.Thumbnails.Count;
                    for (int i = 0; result && i < lhs.Thumbnails.Count; ++i) {
                        result &= lhs.Thumbnails[i] == rhs.Thumbnails[i];
                    }
                }
            }
            return result;
        }

        public static bool operator != (BitmapInfo lhs, BitmapInfo rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Builds a single-line diagnostic string. Null strings and lists print as 'none' instead
        /// of throwing.
        /// </summary>
        public override string ToString()
        {
            StringBuilder toStr = new StringBuilder();
            toStr.Append("BitmapInfo");
            toStr.Append("; type=" + this.Type.ToString());
            toStr.Append("; pixel_width=" + this.PixelWidth.ToString());
            toStr.Append("; pixel_height=" + this.PixelHeight.ToString());
            toStr.Append("; resolution_x=" + this.ResolutionX.ToString());
            toStr.Append("; resolution_y=" + this.ResolutionY.ToString());
            toStr.Append("; external_id=" + this.ExternalId.ToString());
            toStr.Append("; sensitive=" + this.Sensitive.ToString());
            toStr.Append("; bitmap_id=" + this.BitmapId.ToString());
            if (this.RipUnitId != null) {
                toStr.Append("; rip_unit_id=" + this.RipUnitId.ToString());
            } else {
                toStr.Append("; rip_unit_id='none'");
            }
            toStr.Append("; size=" + this.Size.ToString());
            toStr.Append("; size_compressed=" + this.SizeCompressed.ToString());
            if (this.Thumbnails != null) {
                // List<T>.ToString gives the type name only, not the elements.
                toStr.Append("; thumbnails=" + this.Thumbnails.ToString());
            } else {
                toStr.Append("; thumbnails='none'");
            }
            return toStr.ToString();
        }
    }

    /// <summary>
    /// Contains the meta information of a thumbnail.
    /// </summary>
    public class ThumbnailInfo
    {
        /// <summary>
        /// The width of the thumbnail in pixels.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// The height of the thumbnail in pixels.
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// The size of the thumbnail data in bytes.
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// All fields start at zero.
        /// </summary>
        public ThumbnailInfo()
        {
        }

        /// <summary>
        /// All fields are value types, so this copy is complete.
        /// </summary>
        public ThumbnailInfo(ThumbnailInfo orig)
        {
            this.Width = orig.Width;
            this.Height = orig.Height;
            this.Size = orig.Size;
        }

        /// <summary>
        /// XOR of the three fields. Note that swapping equal-typed values keeps the hash: Width 4
        /// and Height 8 hash the same as Width 8 and Height 4.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 0;
            result ^= Width.GetHashCode();
            result ^= Height.GetHashCode();
            result ^= Size.GetHashCode();
            return result;
        }

        public override bool Equals(object obj)
        {
            return obj is ThumbnailInfo &&
                this == (ThumbnailInfo)obj;
        }

        /// <summary>
        /// Same null handling as BitmapInfo: two nulls are equal, a null and a non-null are not.
        /// </summary>
        public static bool operator == (ThumbnailInfo lhs, ThumbnailInfo rhs)
        {
            if (ReferenceEquals(lhs, rhs)) {
                return true;
            }
            if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null)) {
                return false;
            }
            bool result = true;
            result &= lhs.Width == rhs.Width;
            result &= lhs.Height == rhs.Height;
            result &= lhs.Size == rhs.Size;
            return result;
        }

        public static bool operator != (ThumbnailInfo lhs, ThumbnailInfo rhs)
        {
            return !(lhs == rhs);
        }

        public override string ToString()
        {
            StringBuilder toStr = new StringBuilder();
            toStr.Append("ThumbnailInfo");
            toStr.Append("; width=" + this.Width.ToString());
            toStr.Append("; height=" + this.Height.ToString());
            toStr.Append("; size=" + this.Size.ToString());
            return toStr.ToString();
        }
    }

    /// <summary>
    /// A bitmap's bitmap data meta information.
    /// </summary>
    public class BitmapData
    {
        /// <summary>
        /// The size of the bitmap data that is available in bytes.
        /// This can be less than the total size of the bitmap.
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// The offset of the bitmap data in bytes from address 0.
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Size and Offset both start at zero.
        /// </summary>
        public BitmapData()
        {
        }

        /// <summary>
        /// The copy is complete because both fields are ints.
        /// </summary>
        public BitmapData(BitmapData orig)
        {
            this.Size = orig.Size;
            this.Offset = orig.Offset;
        }

        /// <summary>
        /// Both fields are XOR-ed. Size 16 with Offset 16 hashes to 0, the same as two zeroes.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 0;
            result ^= Size.GetHashCode();
            result ^= Offset.GetHashCode();
            return result;
        }

        public override bool Equals(object obj)
        {
            return obj is BitmapData &&
                this == (BitmapData)obj;
        }

        /// <summary>
        /// Two nulls are equal, a null and a non-null never are. Otherwise Size and Offset must
        /// both match.
        /// </summary>
        public static bool operator == (BitmapData lhs, BitmapData rhs)
        {
            if (ReferenceEquals(lhs, rhs)) {
                return true;
            }
            if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null)) {
                return false;
            }
            bool result = true;
            result &= lhs.Size == rhs.Size;
            result &= lhs.Offset == rhs.Offset;
            return result;
        }

        public static bool operator != (BitmapData lhs, BitmapData rhs)
        {
            return !(lhs == rhs);
        }

        public override string ToString()
        {
            StringBuilder toStr = new StringBuilder();
            toStr.Append("BitmapData");
            toStr.Append("; size=" + this.Size.ToString());
            toStr.Append("; offset=" + this.Offset.ToString());
            return toStr.ToString();
        }
    }

    /// <summary>
    /// Contains the file name, bitmap data location and thumbnails
    /// of an opened bitmap file.
    /// </summary>
    public class FileInfo
    {
        /// <summary>
        /// The offset of the bitmap data in bytes from address 0.
        /// </summary>
        public int BitmapOffset { get; set; }

        /// <summary>
        /// The size of the bitmap data that is available in bytes.
        /// This can be less than the total size of the bitmap.
        /// </summary>
        public int BitmapSize { get; set; }

        /// <summary>
        /// The name of the file excluding extension.
        /// </summary>
        public string FileName { get; set; } = "";

        /// <summary>
        /// The available thumbnails of the bitmap; size is 0 if there are
        /// no thumbnails
        /// </summary>
        public List<ThumbnailFileInfo> Thumbnails { get; set; }
            = new List<ThumbnailFileInfo>();

        /// <summary>
        /// FileName starts as "" and Thumbnails as an empty list, so a new instance can be encoded
        /// without further setup.
        /// </summary>
        public FileInfo()
        {
        }

        /// <summary>
        /// Deep copy of the thumbnail list. A null list in orig leaves the default empty list in
        /// the copy.
        /// </summary>
        public FileInfo(FileInfo orig)
        {
            this.FileName = orig.FileName;
            this.BitmapOffset = orig.BitmapOffset;
            this.BitmapSize = orig.BitmapSize;
            if (orig.Thumbnails != null) {
                this.Thumbnails =
                    new List<ThumbnailFileInfo>(orig.Thumbnails.Count);
                foreach (var element in orig.Thumbnails) {
                    ThumbnailFileInfo newElement = new ThumbnailFileInfo(element);
                    this.Thumbnails.Add(newElement);
                }
            }
        }

        /// <summary>
        /// The thumbnail list adds the hashes of its entries.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 0;
            if (FileName != null) {
                result ^= FileName.GetHashCode();
            }
            result ^= BitmapOffset.GetHashCode();
            result ^= BitmapSize.GetHashCode();
            if (Thumbnails != null) {
                foreach (var element in Thumbnails) {
                    result ^= element?.GetHashCode() ?? 0;
                }
            }
            return result;
        }

        public override bool Equals(object obj)
        {
            return obj is FileInfo &&
                this == (FileInfo)obj;
        }

        /// <summary>
        /// Lists count as equal only if both are null or both hold equal elements in the same
        /// order.
        /// </summary>
        public static bool operator == (FileInfo lhs, FileInfo rhs)
        {
            if (ReferenceEquals(lhs, rhs)) {
                return true;
            }
            if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null)) {
                return false;
            }
            bool result = true;
            result &= lhs.FileName == rhs.FileName;
            result &= lhs.BitmapOffset == rhs.BitmapOffset;
            result &= lhs.BitmapSize == rhs.BitmapSize;
            result &= (lhs.Thumbnails == null && rhs.Thumbnails == null) ||
                (lhs.Thumbnails != null && rhs.Thumbnails != null);
            if (result) {
                if (lhs.Thumbnails != null) {
                    result &= lhs.Thumbnails.Count == rhs.Thumbnails.Count;
                    for (int i = 0; result && i < lhs.Thumbnails.Count; ++i) {
                        result &= lhs.Thumbnails[i] == rhs.Thumbnails[i];
                    }
                }
            }
            return result;
        }

        public static bool operator != (FileInfo lhs, FileInfo rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Null members print as 'none'.
        /// </summary>
        public override string ToString()
        {
            StringBuilder toStr = new StringBuilder();
            toStr.Append("FileInfo");
            if (this.FileName != null) {
                toStr.Append("; file_name=" + this.FileName.ToString());
            } else {
                toStr.Append("; file_name='none'");
            }
            toStr.Append("; bitmap_offset=" + this.BitmapOffset.ToString());
            toStr.Append("; bitmap_size=" + this.BitmapSize.ToString());
            if (this.Thumbnails != null) {
                toStr.Append("; thumbnails=" + this.Thumbnails.ToString());
            } else {
                toStr.Append("; thumbnails='none'");
            }
            return toStr.ToString();
        }
    }

    /// <summary>
    /// Contains the meta information of a thumbnail.
    /// </summary>
    public class ThumbnailFileInfo
    {
        /// <summary>
        /// The width of the thumbnail in pixels.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// The height of the thumbnail in pixels.
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// The offset of the thumbnail data in bytes from address 0.
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// The size of the thumbnail data in bytes.
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// All four fields start at zero.
        /// </summary>
        public ThumbnailFileInfo()
        {
        }

        /// <summary>
        /// The copy is complete because all fields are ints.
        /// </summary>
        public ThumbnailFileInfo(ThumbnailFileInfo orig)
        {
            this.Width = orig.Width;
            this.Height = orig.Height;
            this.Offset = orig.Offset;
            this.Size = orig.Size;
        }

        /// <summary>
        /// XOR of the four fields.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 0;
            result ^= Width.GetHashCode();
            result ^= Height.GetHashCode();
            result ^= Offset.GetHashCode();
            result ^= Size.GetHashCode();
            return result;
        }

        public override bool Equals(object obj)
        {
            return obj is ThumbnailFileInfo &&
                this == (ThumbnailFileInfo)obj;
        }

        /// <summary>
        /// Two nulls are equal, a null and a non-null never are. Otherwise all four fields must
        /// match.
        /// </summary>
        public static bool operator == (ThumbnailFileInfo lhs, ThumbnailFileInfo rhs)
        {
            if (ReferenceEquals(lhs, rhs)) {
                return true;
            }
            if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null)) {
                return false;
            }
            bool result = true;
            result &= lhs.Width == rhs.Width;
            result &= lhs.Height == rhs.Height;
            result &= lhs.Offset == rhs.Offset;
            result &= lhs.Size == rhs.Size;
            return result;
        }

        public static bool operator != (ThumbnailFileInfo lhs, ThumbnailFileInfo rhs)
        {
            return !(lhs == rhs);
        }

        public override string ToString()
        {
            StringBuilder toStr = new StringBuilder();
            toStr.Append("ThumbnailFileInfo");
            toStr.Append("; width=" + this.Width.ToString());
            toStr.Append("; height=" + this.Height.ToString());
            toStr.Append("; offset=" + this.Offset.ToString());
            toStr.Append("; size=" + this.Size.ToString());
            return toStr.ToString();
        }
    }
}

#pragma warning restore 168
#pragma warning restore 162
#pragma warning restore 164
#pragma warning restore 219
