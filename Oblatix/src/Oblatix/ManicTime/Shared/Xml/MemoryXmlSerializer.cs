/*
 * Turns a value into an XML string with a single XmlSerializer for each T, writing it into a
 * memory stream that is then decoded as UTF-8.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml;

/// <summary>
/// Serializes a value to UTF-8 XML text in memory.
/// </summary>
public class MemoryXmlSerializer<T>
{
	/// <summary>
	/// The field is static, so every instance for the same T shares one serializer.
	/// </summary>
	private static readonly XmlSerializer Serializer = new(typeof(T));

	public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool omitNamespaces)
	{
		using var stream = new MemoryStream();
		// UTF8Encoding(false) writes no byte order mark, so the decoded string does not start with
		// one. An empty namespace list suppresses the xsi and xsd declarations.
		using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { OmitXmlDeclaration = omitXmlDeclaration, Indent = indent, Encoding = new UTF8Encoding(false) }))
			Serializer.Serialize(writer, value, omitNamespaces ? new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }) : null);
		return Encoding.UTF8.GetString(stream.ToArray());
	}
}
