/// <summary>The encryption key number and key bytes that AppData holds and Manager hands to the connection.</summary>
internal class EncryptionData
{
    public EncryptionData(int key, byte[] data)
    {
        this.key = key;
        this.data = data;
    }

    public int key { get; private set; }

    public byte[] data { get; private set; }
}
