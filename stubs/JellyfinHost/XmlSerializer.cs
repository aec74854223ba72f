// Stands in for the server's XML serializer (IXmlSerializer) over System.Xml.Serialization; the
// plug-ins' configuration files go through it.
using MediaBrowser.Model.Serialization;

namespace JellyfinHost;

public sealed class XmlSerializer : IXmlSerializer
{
    public object DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        // A new serializer is built on each call, whereas the server caches one per type.
        return new System.Xml.Serialization.XmlSerializer(type).Deserialize(stream)!;
    }

    public void SerializeToFile(object obj, string file)
    {
        using var stream = File.Create(file);
        new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(stream, obj);
    }

    public object DeserializeFromStream(Type type, Stream stream) => throw new NotImplementedException();
    public void SerializeToStream(object obj, Stream stream) => throw new NotImplementedException();
    public object DeserializeFromBytes(Type type, byte[] buffer) => throw new NotImplementedException();
}
