using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService
{
    /// <summary>
    /// Reads and writes the legacy export folder. Each file holds one object in binary XML written
    /// by the data contract serializer: ID.bin the legacy service name, one file per table named
    /// after its class (Zone.bin, Employee.bin, ...), and EmployeeMapping.bin the legacy to new
    /// employee ids written after an import.
    /// </summary>
    public static class Serializer
    {
        public static LegacyServiceData ReadFromFiles(string directory)
        {
            return new LegacyServiceData
            {
                ServiceName = Read<string>(directory, "ID.bin"),
                ZoneList = ReadTable<Zone>(directory),
                EmployeeList = ReadTable<Employee>(directory),
                GroupList = ReadTable<Group>(directory),
                Employee_GroupList = ReadTable<Employee_Group>(directory),
                BoxProfileList = ReadTable<BoxProfile>(directory),
                LocalFileServerList = ReadTable<LocalFileServer>(directory),
                ParentLocationList = ReadTable<ParentLocation>(directory),
                ChildLocationList = ReadTable<ChildLocation>(directory),
                ParentLocation_ChildLocationList = ReadTable<ParentLocation_ChildLocation>(directory),
                StatusTypeList = ReadTable<StatusType>(directory),
                ParameterList = ReadTable<Parameter>(directory),
                UserDomainList = ReadTable<UserDomain>(directory),
            };
        }

        public static void SerializeEmployeeMappingData(Dictionary<int, int> employeeMapping, string directory)
        {
            Write(employeeMapping, directory, "EmployeeMapping.bin");
        }

        private static List<T> ReadTable<T>(string directory) => Read<List<T>>(directory, typeof(T).Name + ".bin");

        private static T Read<T>(string directory, string fileName)
        {
            using (var stream = File.OpenRead(Path.Combine(directory, fileName)))
            using (var reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }

        private static void Write<T>(T data, string directory, string fileName)
        {
            using (var stream = File.Create(Path.Combine(directory, fileName)))
            using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
            {
                new DataContractSerializer(typeof(T)).WriteObject(writer, data);
            }
        }
    }
}
