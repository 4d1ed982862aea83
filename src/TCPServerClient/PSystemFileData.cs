/*
 * Converts file metadata to and from a ByteBuffer in one fixed order. Each nullable field is
 * written as a presence flag, followed by its value only when the flag is true. FromBytes must
 * read the fields in exactly the order that ToBytes writes them.
 */
using cssys;

namespace TCPServerClient;

public class PSystemFileData
{
	public long size;
	public long? originalSize;
	public bool isDir;
	public bool isCompressed;
	public int? optionalAttributes;
	public bool fileAttributesAddition;

	public void FromBytes(byte[] bytes)
	{
		var bb = new ByteBuffer(bytes, 0);
		size = bb.GetLong();
		// The flag is read first, and the long after it only when the flag is true, matching
		// ToBytes.
		originalSize = bb.GetBool() ? bb.GetLong() : null;
		isDir = bb.GetBool();
		isCompressed = bb.GetBool();
		optionalAttributes = bb.GetBool() ? bb.GetInt() : null;
		fileAttributesAddition = bb.GetBool();
	}

	public byte[] ToBytes()
	{
		// 32 is only the starting capacity; ToArray returns the bytes actually written.
		var bb = new ByteBuffer(32);
		bb.PutLong(size);
		if(originalSize != null) {
			bb.PutBool(true);
			bb.PutLong(originalSize.Value);
		} else {
			bb.PutBool(false);
		}
		bb.PutBool(isDir);
		bb.PutBool(isCompressed);
		if(optionalAttributes != null) {
			bb.PutBool(true);
			bb.PutInt(optionalAttributes.Value);
		} else {
			bb.PutBool(false);
		}
		bb.PutBool(fileAttributesAddition);
		return bb.ToArray();
	}
}
