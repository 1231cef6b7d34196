/*
 * Stand-in for the SMBIOS firmware reader hpSMBIOS, which these machines lack. Every field of the
 * three tables is taken from the environment variable HPSMBIOS_<field name> (for example
 * HPSMBIOS_sProduct or HPSMBIOS_ProcessorTypeExternal), so a run can make this machine look like a
 * given platform. A variable that is not set leaves the field empty or zero.
 */
using System;
using System.Reflection;

namespace IXVEVO.PowerData
{
    public class hpSMBIOS
    {
        public struct BASEBOARDINFO_TYPE_2
        {
            public string sProduct;
        }

        public struct PROCESSORINFO_TYPE_4
        {
            public string ProcessorType;
            public string ProcessorTypeExternal;
            public string sIdentifier;
            public byte byProcessorFamily;
            public byte byProcessorType;
            public byte byProcessorUpgrade;
            public byte byStatus;
            public byte byVoltage;
            public string sProcessorManuf;
            public string sProcessorVersion;
            public string sSocketDesignation;
            public uint uiProcessorID1;
            public uint uiProcessorID2;
            public ushort usCurrentSpeed;
            public ushort usExternalClockMHz;
            public ushort usL1CacheHandle;
            public ushort usL2CacheHandle;
            public ushort usL3CacheHandle;
            public ushort usMaxSpeed;
        }

        public struct BIOSINFO_TYPE_0
        {
        }

        public void GetBaseBoardInfo(ref BASEBOARDINFO_TYPE_2 t2)
        {
            t2 = (BASEBOARDINFO_TYPE_2)ReadTable(t2);
        }

        public void GetProcessorInfo(ref PROCESSORINFO_TYPE_4 t4)
        {
            t4 = (PROCESSORINFO_TYPE_4)ReadTable(t4);
        }

        public BIOSINFO_TYPE_0 BIOSdata
        {
            get
            {
                return (BIOSINFO_TYPE_0)ReadTable(new BIOSINFO_TYPE_0());
            }
        }

        private static object ReadTable(object oTable)
        {
            foreach (FieldInfo field in oTable.GetType().GetFields())
            {
                string sValue = Environment.GetEnvironmentVariable("HPSMBIOS_" + field.Name);

                if (null == sValue)
                {
                    sValue = string.Empty;
                }

                if (typeof(string) == field.FieldType)
                {
                    field.SetValue(oTable, sValue);
                }
                else if (string.Empty != sValue)
                {
                    field.SetValue(oTable, Convert.ChangeType(sValue, field.FieldType));
                }
            }
            return oTable;
        }
    }
}
