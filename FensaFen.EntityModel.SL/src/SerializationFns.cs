/*
 * Serializes objects to and from files or streams with DataContractSerializer, in binary XML by
 * default or in text XML. The file overloads open a FileStream and pass it to the stream overloads
 * with closeOnExit set, and those call SaveDCS and RestoreDCS. When no known types are given, both
 * sides use KnownTypeHelper.GetServiceKnownTypes, so data saved with a custom list needs a
 * matching list to be restored. Restoring sets the thread-static SerializationContext to
 * Deserializing for the read and clears it afterward.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Collections.Generic;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Provides a set of serialization services.
  /// </summary>

  public static class SerializationFns {

    /// <summary>
    /// Serialize an object to a file.
    /// </summary>
    /// <param name="instance"></param>
    /// <param name="fileName"></param>
    /// <param name="knownTypes"></param>
    /// <param name="useBinary"></param>
    public static void Save(object instance, string fileName, IEnumerable<Type> knownTypes = null, bool useBinary = true) {
      // FileMode.Create overwrites any existing file, and closeOnExit is true because this method
      // owns the stream it opened.
      Stream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
      Save(instance, stream, true, knownTypes, useBinary);
    }

    /// <summary>
    /// Serialize an object to a stream.
    /// </summary>
    /// <param name="instance"></param>
    /// <param name="stream"></param>
    /// <param name="closeOnExit"></param>
    /// <param name="knownTypes"></param>
    /// <param name="useBinary"></param>
    public static void Save(object instance, Stream stream, bool closeOnExit, IEnumerable<Type> knownTypes = null, bool useBinary = true) {
      SaveDCS(instance, stream, closeOnExit, knownTypes, useBinary);
    }

    /// <summary>
    /// Restore an object from a file.
    /// </summary>
    /// <param name="instanceType"></param>
    /// <param name="fileName"></param>
    /// <param name="knownTypes"></param>
    /// <param name="useBinaryFormat"></param>

    public static Object Restore(Type instanceType, string fileName, IEnumerable<Type> knownTypes = null, bool useBinaryFormat = true) {
      // FileShare.Read lets other readers open the same file while it is being read.
      Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
      return Restore(instanceType, stream, true, knownTypes, useBinaryFormat);
    }

    /// <summary>
    /// Restore an object from a stream.
    /// </summary>
    /// <param name="instanceType"></param>
    /// <param name="stream"></param>
    /// <param name="closeOnExit"></param>
    /// <param name="knownTypes"></param>
    /// <param name="useBinaryFormat"></param>
    /// <returns></returns>

    public static Object Restore(Type instanceType, Stream stream, bool closeOnExit, IEnumerable<Type> knownTypes = null, bool useBinaryFormat = true) {
      return RestoreDCS(instanceType, stream, closeOnExit, knownTypes, useBinaryFormat);
    }

    #region DataContractSerializer methods
    private static void SaveDCS(object instance, Stream stream, bool closeOnExit, IEnumerable<Type> knownTypes, bool useBinaryFormat) {
      if (knownTypes == null) {
        knownTypes = KnownTypeHelper.GetServiceKnownTypes();
      }
      // The contract is built from the runtime type of instance, not a declared type, so the type
      // later passed to Restore has to match it.
      DataContractSerializer dcs = new DataContractSerializer(instance.GetType(), knownTypes);
      XmlDictionaryWriter writer = null;

      if (useBinaryFormat) {
        writer = XmlDictionaryWriter.CreateBinaryWriter(stream);
      } else {
        writer = XmlDictionaryWriter.CreateTextWriter(stream);

      }
      try {
        dcs.WriteStartObject(writer, instance);
        // These two prefixes are declared on the root element after WriteStartObject and before
        // any content, so nested elements can reuse them instead of repeating the namespace
        // declarations.
        writer.WriteAttributeString("xmlns", "p", null, "http://www.w3.org/2001/XMLSchema");
        writer.WriteAttributeString("xmlns", "c", null, "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
        dcs.WriteObjectContent(writer, instance);
        dcs.WriteEndObject(writer);
        writer.Flush();
      } catch (Exception e) {
        // On failure the writer is closed even when closeOnExit is false, and then the exception
        // is rethrown unchanged.
        FensaFen.Core.TraceFns.WriteLine(e.Message);
        writer.Close();
        throw;
      } finally {
        if (closeOnExit) {
          writer.Close();
        }
      }
    }

    private static Object RestoreDCS(Type instanceType, Stream stream, bool closeOnExit, IEnumerable<Type> knownTypes, bool useBinaryFormat) {
      Object instance;
      if (knownTypes == null) {
        knownTypes = KnownTypeHelper.GetServiceKnownTypes();
      }
      var dcs = new DataContractSerializer(instanceType, knownTypes);
      XmlDictionaryReader reader = null;
      if (useBinaryFormat) {
        // Max quotas lift the reader's default limits on depth, string length and array size, so
        // large payloads are not rejected.
        reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max);

      } else {
        reader = XmlDictionaryReader.CreateTextReader(stream, XmlDictionaryReaderQuotas.Max);

      }
      try {
        // Code that runs during ReadObject sees the Deserializing state through this thread-static
        // value.
        SerializationContext.ThreadLocalValue = SerializationContext.Deserializing;
        instance = dcs.ReadObject(reader);
      } catch (Exception e) {
        FensaFen.Core.TraceFns.WriteLine(e.Message);
        reader.Close();
        throw;
      } finally {
        if (closeOnExit) {
          reader.Close();
        }
        // The value is reset to null, not to any earlier value, whether or not the read succeeded.
        SerializationContext.ThreadLocalValue = null;
      }
      return instance;
    }
    #endregion

  }

}
