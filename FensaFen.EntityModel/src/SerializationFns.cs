/*
 * Saves and restores object graphs to files or streams in binary or text XML encoding. The
 * serializer is DataContractSerializer (DCS) or NetDataContractSerializer (NDCS), chosen by
 * UseDCS. UseDCS prefers a process-wide override and otherwise reads the ObjectServer
 * configuration. File overloads open the file and pass closeOnExit true; stream overloads leave
 * closing to the caller's flag, except that a failure always closes the writer or reader before
 * rethrowing. A restore must use the same serializer, encoding and known types as the save, since
 * each restore path reads only what its matching save path writes.
 */
namespace FensaFen.EntityModel {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Runtime.Serialization;
  using System.Xml;

  using FensaFen.Core;

  public static class SerializationFns {

    private static object __lock = new Object();
    /// <summary>
    /// Null until the setter first runs. Because the setter takes a bool, the override can't be
    /// reset to null afterwards, and configuration is no longer consulted.
    /// </summary>
    private static bool? __useDCS;

    public static bool UseDCS {
      get {
        lock(__lock) {
          if (__useDCS.HasValue) return __useDCS.Value;
          return FensaFenConfig.Instance.ObjectServer.UseDCS;
        }
      }
      set { lock (__lock) { __useDCS = value; } }
    }
    
    public static void Save(object instance, string fileName, IEnumerable<Type> knownTypes = null, bool useBinary = true) {
      // FileMode.Create truncates an existing file; FileShare.None blocks other access while
      // writing.
      Stream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
      Save(instance, stream, true, knownTypes, useBinary);
    }

    public static void Save(object instance, Stream stream, bool closeOnExit, IEnumerable<Type> knownTypes = null, bool useBinary = true) {
      if (UseDCS) {
        SaveDCS(instance, stream, closeOnExit, knownTypes, useBinary);
      } else {
        SaveNDCS(instance, stream, closeOnExit, useBinary);
      }
    }

    public static object Restore(Type instanceType, string fileName, IEnumerable<Type> knownTypes = null, bool useBinaryFormat = true) {
      Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
      return Restore(instanceType, stream, true, knownTypes, useBinaryFormat);
    }

    public static object Restore(Type instanceType, Stream stream, bool closeOnExit, IEnumerable<Type> knownTypes = null, bool useBinaryFormat = true) {
      if (UseDCS) {
        return RestoreDCS(instanceType, stream, closeOnExit, knownTypes, useBinaryFormat);
      } else {
        return RestoreNDCS(instanceType, stream, closeOnExit, useBinaryFormat);
      }
    }

    private static void SaveNDCS(object instance, Stream stream, bool closeOnExit, bool useBinaryFormat) {
      NetDataContractSerializer serializer = new NetDataContractSerializer();

      XmlDictionaryWriter writer = null;
      if (useBinaryFormat) {
        writer = XmlDictionaryWriter.CreateBinaryWriter(stream);
      } else {
        writer = XmlDictionaryWriter.CreateTextWriter(stream);
      }

      try {
        serializer.WriteObject(writer, instance);
        writer.Flush();
      } catch (Exception e) {
        TraceFns.WriteLine(e.Message);
        // Closing here closes the underlying stream as well, so a failed save closes it even when
        // closeOnExit is false.
        writer.Close();
        throw;
      } finally {
        // XmlDictionaryWriter created over a stream this way owns it, so closing the writer also
        // closes the stream.
        if (closeOnExit)  writer.Close(); 
      }
    }

    private static object RestoreNDCS(Type instanceType, Stream stream, bool closeOnExit, bool useBinaryFormat) {
      object instance;
      NetDataContractSerializer serializer = new NetDataContractSerializer();

      XmlDictionaryReader reader = null;
      if (useBinaryFormat) {
        // Max quotas lift the reader's size and depth limits so large graphs can be read.
        reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max);
      } else {
        reader = XmlDictionaryReader.CreateTextReader(stream, XmlDictionaryReaderQuotas.Max);
      }

      try {
        instance = serializer.ReadObject(reader);
      } catch (Exception e) {
        TraceFns.WriteLine(e.Message);
        reader.Close();
        throw;
      } finally {
        if (closeOnExit) reader.Close();
      }

      return instance;
    }

    private static void SaveDCS(object instance, Stream stream, bool closeOnExit, IEnumerable<Type> knownTypes, bool useBinaryFormat) {

      if (knownTypes==null) {
        // Without caller-supplied types, the service's registered known types are used so
        // polymorphic members can be resolved.
        knownTypes = KnownTypeHelper.GetServiceKnownTypes(null);
      }


      // The root contract is the instance's runtime type, while RestoreDCS uses the instanceType
      // passed in, so the two must agree. The arguments set an unlimited item count, keep
      // extension data, and preserve object references so shared and cyclic references round-trip
      // as references.
      DataContractSerializer serializer = new DataContractSerializer(instance.GetType(), knownTypes, int.MaxValue, false, true, null);
      XmlDictionaryWriter writer = null;
      if (useBinaryFormat) {
        writer = XmlDictionaryWriter.CreateBinaryWriter(stream);
      } else {
        writer = XmlDictionaryWriter.CreateTextWriter(stream);
      }

      try {
        // The namespace prefixes are declared on the root element between its start tag and its
        // content, so nested elements can reuse the short prefixes instead of repeating the
        // declarations.
        serializer.WriteStartObject(writer, instance);
        writer.WriteAttributeString("xmlns", "p", null, "http://www.w3.org/2001/XMLSchema");
        writer.WriteAttributeString("xmlns", "c", null, "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
        serializer.WriteObjectContent(writer, instance);
        serializer.WriteEndObject(writer);
        writer.Flush();
      } catch (Exception e) {
        TraceFns.WriteLine(e.Message);
        writer.Close();
        throw;
      } finally {
        if (closeOnExit) writer.Close();
      }
    }

    private static object RestoreDCS(Type instanceType, Stream stream, bool closeOnExit, IEnumerable<Type> knownTypes, bool useBinaryFormat) {

      if (knownTypes == null) {
        knownTypes = KnownTypeHelper.GetServiceKnownTypes(null);
      }

      object instance;
      DataContractSerializer serializer = new DataContractSerializer(instanceType, knownTypes, int.MaxValue, false, true, null);
      XmlDictionaryReader reader = null;
      if (useBinaryFormat) {
        reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max);
      } else {
        reader = XmlDictionaryReader.CreateTextReader(stream, XmlDictionaryReaderQuotas.Max);
      }

      try {
        // Marks this thread as deserializing for the duration of ReadObject; the finally block
        // clears the mark even when reading fails.
        SerializationContext.ThreadLocalValue = SerializationContext.Deserializing;
        instance = serializer.ReadObject(reader);
      } catch (Exception e) {
        TraceFns.WriteLine(e.Message);
        reader.Close();
        throw;
      } finally {
        if (closeOnExit) reader.Close();
        SerializationContext.ThreadLocalValue = null;
      }

      return instance;
    }


  }
}
