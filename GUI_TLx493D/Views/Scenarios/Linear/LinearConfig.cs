/*
 * Holds the parameters of a linear scenario. A mutable inner record carries the distances, the
 * component pair and the atan2 angles, and the outer class wraps a private copy of it behind
 * read-only properties. Both constructors and CloneData work with copies, so a caller that edits a
 * record after passing it in or getting it back never changes the LinearConfig itself.
 */
using System;

namespace GUI_TLx493D.Views.Scenarios.Linear
{
    public class LinearConfig
    {
        public enum Components { YZ, XY, XZ }

        public class LinearConfigPublic : ICloneable
        {
            public double d_right = 20;
            public double d_left;
            public double atan2_at_d = 2;
            public double atan2_at_0;
            public double atan2_sampled_at_d = 20;
            public bool   sampled;
            public Components comp;
            /// <summary>
            /// MemberwiseClone copies every field here in full, because all of them are value
            /// types.
            /// </summary>
            public object Clone()
            {
                return MemberwiseClone();
            }

        }
        LinearConfigPublic config;

        public LinearConfig(LinearConfigPublic config)
        {
            this.config = (LinearConfigPublic)config.Clone();
        }
        /// <summary>
        /// Builds a fresh record, so the arguments overwrite the initializer defaults. The sampled
        /// flag is not set here and stays false.
        /// </summary>
        public LinearConfig(Components comp, double d_right, double d_left, double atan2_at_0, double atan2_at_d, double atan2_sampled_at_d)
        {
            config = new LinearConfigPublic();
            config.d_right             = d_right;
            config.d_left              = d_left;
            config.atan2_at_0          = atan2_at_0;
            config.atan2_at_d          = atan2_at_d;
            config.atan2_sampled_at_d  = atan2_sampled_at_d;
            config.comp = comp;
        }
        public double d_right { get { return config.d_right; } }
        public double d_left { get { return config.d_left; } }
        public double atan2_sampled_at_d { get { return config.atan2_sampled_at_d; } }
        public double atan2_at_0 { get { return config.atan2_at_0; } }
        public double atan2_at_d { get { return config.atan2_at_d; } }

        public Components components { get { return config.comp; } }

        public LinearConfigPublic CloneData()
        {
            return (LinearConfigPublic)config.Clone();
        }
    }
}
