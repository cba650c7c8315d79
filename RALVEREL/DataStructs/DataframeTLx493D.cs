/*
 * Holds one decoded TLx493D reading: the raw 12-bit field counts, the same values in millitesla,
 * the temperature and an index. The prop_ getters expose these as read-only doubles, and Clone
 * makes a shallow copy that is independent because every field is a value type.
 */
using System;
using RALVEREL.Misc;

namespace RALVEREL.DataStructs
{
    public class DataframeTLx493D : ICloneable
    {
        public double prop_x_mT => x_mT;
        public double prop_y_mT => y_mT;
        public double prop_z_mT => z_mT;
        public double prop_temp_C => temp_C;
        public UInt32 prop_index => index;

        public float x_mT;
        public float y_mT;
        public float z_mT;

        public Int16 x_LSB;
        public Int16 y_LSB;
        public Int16 z_LSB;
        public float temp_C;
        public UInt32 index;

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
