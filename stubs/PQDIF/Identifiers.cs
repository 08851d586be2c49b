// Stand-in for the identifiers of the GSF.PQDIF.Logical namespace: the PQDIF (IEEE 1159.3) IDs
// that the export names, at the standard's values; see ../../../shared/pqdif-facts.md.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GSF.PQDIF.Logical
{
    /// <summary>
    /// GSF's Phase also names the positive, negative and zero sequence components, which this stub
    /// leaves out.
    /// </summary>
    public enum Phase : uint
    {
        None = 0,
        AN = 1,
        BN = 2,
        CN = 3,
        NG = 4,
        AB = 5,
        BC = 6,
        CA = 7,
        Residual = 8,
        Net = 9,
        Total = 13,
        LineToNeutralAverage = 14,
        LineToLineAverage = 15,
        Worst = 16,
        Plus = 17,
        Minus = 18,
        General1 = 19,
        General2 = 20,
        General3 = 21,
        General4 = 22,
        General5 = 23,
        General6 = 24,
        General7 = 25,
        General8 = 26,
        General9 = 27,
        General10 = 28,
        General11 = 29,
        General12 = 30,
        General13 = 31,
        General14 = 32,
        General15 = 33,
        General16 = 34
    }

    public enum QuantityMeasured : uint
    {
        None = 0,
        Voltage = 1,
        Current = 2,
        Power = 3,
        Energy = 4,
        Temperature = 5,
        Pressure = 6,
        Charge = 7,
        ElectricField = 8,
        MagneticField = 9,
        Velocity = 10,
        Bearing = 11,
        Force = 12,
        Torque = 13,
        Position = 14,
        FluxLinkage = 15,
        FluxDensity = 16,
        Status = 17
    }

    /// <summary>
    /// Only some units are declared in this stub; GSF's QuantityUnits lists further units of the
    /// standard.
    /// </summary>
    public enum QuantityUnits : uint
    {
        None = 0,
        Timestamp = 1,
        Seconds = 2,
        Volts = 6,
        Amps = 7,
        VoltAmps = 8,
        Watts = 9,
        Vars = 10,
        Hertz = 15,
        Percent = 19,
        VarHours = 22,
        WattHours = 23,
        VoltAmpHours = 24
    }

    [Flags]
    public enum StorageMethods : uint
    {
        Values = 0x01,
        Scaled = 0x02,
        Increment = 0x04
    }

    /// <summary>
    /// GSF's CompressionStyle also has None and TotalFile; only RecordLevel is declared in this
    /// stub.
    /// </summary>
    public enum CompressionStyle : uint
    {
        RecordLevel = 2
    }

    /// <summary>
    /// GSF's CompressionAlgorithm also has None and PKZIP; only Zlib is declared in this stub.
    /// </summary>
    public enum CompressionAlgorithm : uint
    {
        Zlib = 1
    }

    /// <summary>
    /// Only three IDs are declared in this stub; GSF's QuantityType defines more, such as Phasor
    /// and Histogram.
    /// </summary>
    public static class QuantityType
    {
        public static readonly Guid WaveForm = new Guid("67f6af80-f753-11cf-9d89-0080c72e70a3");
        public static readonly Guid ValueLog = new Guid("67f6af82-f753-11cf-9d89-0080c72e70a3");
        public static readonly Guid MagDurTime = new Guid("67f6af8d-f753-11cf-9d89-0080c72e70a3");
    }

    /// <summary>
    /// This stub declares a subset of the value types; GSF's SeriesValueType defines many more IDs.
    /// </summary>
    public static class SeriesValueType
    {
        public static readonly Guid Val = new Guid("67f6af97-f753-11cf-9d89-0080c72e70a3");
        public static readonly Guid Time = new Guid("c690e862-f755-11cf-9d89-0080c72e70a3");
        public static readonly Guid Min = new Guid("67f6af98-f753-11cf-9d89-0080c72e70a3");
        public static readonly Guid Max = new Guid("67f6af99-f753-11cf-9d89-0080c72e70a3");
        public static readonly Guid Avg = new Guid("67f6af9a-f753-11cf-9d89-0080c72e70a3");
        public static readonly Guid Inst = new Guid("67f6af9b-f753-11cf-9d89-0080c72e70a3");
        public static readonly Guid Duration = new Guid("c690e863-f755-11cf-9d89-0080c72e70a3");

        // Declared after the IDs, so that they are set when it is built.
        private static readonly Dictionary<Guid, string> s_names = IdentifierNames.Of(typeof(SeriesValueType));

        /// <summary>
        /// The name of the field that holds the ID.
        /// </summary>
        public static string ToString(Guid id) => IdentifierNames.Find(s_names, id);
    }

    /// <summary>
    /// This stub declares a subset of the characteristics; GSF's QuantityCharacteristic defines
    /// further IDs, such as the flicker ones.
    /// </summary>
    public static class QuantityCharacteristic
    {
        public static readonly Guid None = new Guid("a6b31adf-b451-11d1-ae17-0060083a2628");
        public static readonly Guid Instantaneous = new Guid("a6b31add-b451-11d1-ae17-0060083a2628");
        public static readonly Guid Spectra = new Guid("a6b31ae9-b451-11d1-ae17-0060083a2628");
        public static readonly Guid Peak = new Guid("a6b31ae2-b451-11d1-ae17-0060083a2628");
        public static readonly Guid RMS = new Guid("a6b31ae5-b451-11d1-ae17-0060083a2628");
        public static readonly Guid HRMS = new Guid("a6b31adc-b451-11d1-ae17-0060083a2628");
        public static readonly Guid TotalTHD = new Guid("a6b31aec-b451-11d1-ae17-0060083a2628");
        public static readonly Guid EvenTHD = new Guid("a6b31ad4-b451-11d1-ae17-0060083a2628");
        public static readonly Guid OddTHD = new Guid("a6b31ae0-b451-11d1-ae17-0060083a2628");
        public static readonly Guid ArithSum = new Guid("a6b31ad0-b451-11d1-ae17-0060083a2628");
        public static readonly Guid SPos = new Guid("a6b31aea-b451-11d1-ae17-0060083a2628");
        public static readonly Guid P = new Guid("a6b31ae1-b451-11d1-ae17-0060083a2628");
        public static readonly Guid Q = new Guid("a6b31ae4-b451-11d1-ae17-0060083a2628");
        public static readonly Guid S = new Guid("a6b31ae6-b451-11d1-ae17-0060083a2628");
        public static readonly Guid Frequency = new Guid("07ef68af-9ff5-11d2-b30b-006008b37183");
        public static readonly Guid PDemand = new Guid("07ef68a1-9ff5-11d2-b30b-006008b37183");
        public static readonly Guid QDemand = new Guid("07ef68a2-9ff5-11d2-b30b-006008b37183");
        public static readonly Guid SDemand = new Guid("07ef68a3-9ff5-11d2-b30b-006008b37183");
        public static readonly Guid PIntg = new Guid("07ef68a6-9ff5-11d2-b30b-006008b37183");
        public static readonly Guid PIntgPos = new Guid("07ef68a7-9ff5-11d2-b30b-006008b37183");
        public static readonly Guid PIntgNeg = new Guid("07ef68a8-9ff5-11d2-b30b-006008b37183");
        public static readonly Guid QIntg = new Guid("07ef68a9-9ff5-11d2-b30b-006008b37183");
        public static readonly Guid QIntgPos = new Guid("07ef68aa-9ff5-11d2-b30b-006008b37183");
        public static readonly Guid QIntgNeg = new Guid("07ef68ab-9ff5-11d2-b30b-006008b37183");
        public static readonly Guid SIntg = new Guid("07ef68ac-9ff5-11d2-b30b-006008b37183");
        public static readonly Guid SNeg = new Guid("d71a4b91-3c92-11d4-9f2c-002078e0b723");
        public static readonly Guid SZero = new Guid("d71a4b92-3c92-11d4-9f2c-002078e0b723");
        public static readonly Guid SpectraHGroup = new Guid("53be6ba8-0789-455b-9a95-da128683dda7");
        public static readonly Guid SpectraIGroup = new Guid("5e51e006-9c95-4c5e-878f-7ca87c0d2a0e");
        public static readonly Guid PPeakDemand = new Guid("72e82a41-336c-11d5-a4b3-444553540000");
        public static readonly Guid QPeakDemand = new Guid("72e82a42-336c-11d5-a4b3-444553540000");
        public static readonly Guid SPeakDemand = new Guid("72e82a43-336c-11d5-a4b3-444553540000");
        public static readonly Guid PIntgPosFund = new Guid("672d0300-7810-11d4-a4b3-444553540000");
        public static readonly Guid PIntgNegFund = new Guid("672d0301-7810-11d4-a4b3-444553540000");
        public static readonly Guid QIntgPosFund = new Guid("672d0303-7810-11d4-a4b3-444553540000");
        public static readonly Guid QIntgNegFund = new Guid("672d0304-7810-11d4-a4b3-444553540000");
        public static readonly Guid PPredDemand = new Guid("672d0305-7810-11d4-a4b3-444553540000");
        public static readonly Guid QPredDemand = new Guid("672d0306-7810-11d4-a4b3-444553540000");
        public static readonly Guid SPredDemand = new Guid("672d0307-7810-11d4-a4b3-444553540000");
        public static readonly Guid QFund = new Guid("672d0310-7810-11d4-a4b3-444553540000");
        public static readonly Guid SIntgFund = new Guid("672d0313-7810-11d4-a4b3-444553540000");
        public static readonly Guid SVector = new Guid("672d0314-7810-11d4-a4b3-444553540000");
        public static readonly Guid SVectorFund = new Guid("672d0315-7810-11d4-a4b3-444553540000");
        public static readonly Guid SFund = new Guid("672d0316-7810-11d4-a4b3-444553540000");
        public static readonly Guid SArith = new Guid("1c39fb02-a6aa-11d4-a4b3-444553540000");
        public static readonly Guid SArithFund = new Guid("1c39fb03-a6aa-11d4-a4b3-444553540000");
        public static readonly Guid PHarmonic = new Guid("b82b5c80-55c7-11d5-a4b3-444553540000");
        public static readonly Guid PHarmonicUnsigned = new Guid("b82b5c81-55c7-11d5-a4b3-444553540000");
        public static readonly Guid PFund = new Guid("1cdda475-1ebb-42d8-8087-d01b0b5cfa97");
        public static readonly Guid PIVLIntg = new Guid("f098a9a0-3ee4-11d5-a4b3-444553540000");
        public static readonly Guid PIVLIntgPos = new Guid("f098a9a1-3ee4-11d5-a4b3-444553540000");
        public static readonly Guid PIVLIntgPosFund = new Guid("f098a9a2-3ee4-11d5-a4b3-444553540000");
        public static readonly Guid PIVLIntgNeg = new Guid("f098a9a3-3ee4-11d5-a4b3-444553540000");
        public static readonly Guid PIVLIntgNegFund = new Guid("f098a9a4-3ee4-11d5-a4b3-444553540000");
        public static readonly Guid QIVLIntg = new Guid("f098a9a5-3ee4-11d5-a4b3-444553540000");
        public static readonly Guid QIVLIntgPos = new Guid("f098a9a6-3ee4-11d5-a4b3-444553540000");
        public static readonly Guid QIVLIntgPosFund = new Guid("f098a9a7-3ee4-11d5-a4b3-444553540000");
        public static readonly Guid QIVLIntgNegFund = new Guid("f098a9a8-3ee4-11d5-a4b3-444553540000");
        public static readonly Guid QIVLIntgNeg = new Guid("f098a9a9-3ee4-11d5-a4b3-444553540000");
        public static readonly Guid SIVLIntg = new Guid("f098a9aa-3ee4-11d5-a4b3-444553540000");
        public static readonly Guid SIVLIntgFund = new Guid("f098a9ab-3ee4-11d5-a4b3-444553540000");

        // Declared after the IDs, so that they are set when it is built.
        private static readonly Dictionary<Guid, string> s_names = IdentifierNames.Of(typeof(QuantityCharacteristic));

        /// <summary>
        /// The name of the field that holds the ID.
        /// </summary>
        public static string ToName(Guid id) => IdentifierNames.Find(s_names, id);
    }

    internal static class IdentifierNames
    {
        public static Dictionary<Guid, string> Of(Type type)
        {
            return type
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(field => field.FieldType == typeof(Guid))
                .ToDictionary(field => (Guid)field.GetValue(null), field => field.Name);
        }

        public static string Find(Dictionary<Guid, string> names, Guid id)
        {
            return names.TryGetValue(id, out string name) ? name : id.ToString();
        }
    }
}
