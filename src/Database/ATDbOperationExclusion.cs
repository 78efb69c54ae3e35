/*
 * Copies an operation exclusion between the Entity Framework row EfOperationExclusions and a plain
 * serializable object that holds a name, a description, a start and end time, an Annual flag and
 * an extension string. A row is read in through the internal constructor and edited through the
 * properties. It is written back with Refresh into an existing row, or with Convert into a new
 * one. Null strings from either side become empty strings. A missing start or end is held as
 * DateTime.MinValue here and as null in the row, so a round trip keeps nulls as nulls.
 */
using System;
using System.Text;

using CALBEREL.Atlas.EfDataModel;


namespace CALBEREL.Atlas.TeamDesk.Database
{
    /////////////////////////////////////////////////////////////////////////////////////////////////////// 

    [Serializable]
    internal class ATDbOperationExclusion
    {
        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public Guid ID { get; private set; }

        public string Name
        {
            get => m_name;
            // The null check keeps the getter from returning null, also when Init copies a null
            // column.
            set => m_name = value ?? "";
        }

        public string Description
        {
            get => m_description;
            set => m_description = value ?? "";
        }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool Annual { get; set; }

        public string Extensions
        {
            get => m_extensions;
            set => m_extensions = value ?? "";
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        private string m_name = "";
        private string m_description = "";
        private string m_extensions = "";

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        internal ATDbOperationExclusion(EfOperationExclusions a_src)
        {
            // Throws ArgumentNullException when a_src is null; Init copies every column into the
            // properties.
            Init(a_src);
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public ATDbOperationExclusion()
        {
            InitOrClear();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public ATDbOperationExclusion(Guid a_ID)
        {
            InitOrClear();
            // InitOrClear has already drawn a random ID. It is replaced here, while the other
            // fields keep the defaults InitOrClear set.
            ID = a_ID;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public EfOperationExclusions Convert()
        {
            var target = new EfOperationExclusions();
            // Passing true makes Refresh copy the ID as well, so the new row gets this object's
            // ID.
            Refresh(target, true);
            return target;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(string.Format("ID: {0}", ID));
            builder.AppendLine(string.Format("Name: {0}", Name));
            builder.AppendLine(string.Format("Description: {0}", Description));
            builder.AppendLine(string.Format("Start: {0}", Start));
            builder.AppendLine(string.Format("End: {0}", End));
            builder.AppendLine(string.Format("Extensions: {0}", Extensions));
            return builder.ToString();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        private void Init(EfOperationExclusions a_src)
        {
            if (a_src == null)
            {
                throw new ArgumentNullException("a_src");
            }

            ID = a_src.ID;
            Name = a_src.Name;
            Description = a_src.Description;

            // A null column becomes MinValue so the DateTime property never has to be nullable;
            // Refresh turns MinValue back into null.
            if (!a_src.StartUTC.HasValue)
            {
                Start = DateTime.MinValue;
            }
            else
            {
                Start = a_src.StartUTC.Value;
            }
            if (!a_src.EndUTC.HasValue)
            {
                End = DateTime.MinValue;
            }
            else
            {
                End = a_src.EndUTC.Value;
            }

            Annual = a_src.Annual;
            Extensions = a_src.Extensions;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        private bool InitOrClear()
        {
            ID = Guid.NewGuid();
            Name = "";
            Description = "";
            // New records start with Start and End both equal to the current UTC time, not
            // MinValue. They are therefore stored as non-null values.
            DateTime now = DateTime.UtcNow;
            Start = now;
            End = now;
            Annual = false;
            Extensions = "";
            return true;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public void Refresh(EfOperationExclusions a_target, bool a_fullCopy = false)
        {
            if (a_target == null)
            {
                throw new ArgumentNullException("a_target");
            }
            if (a_fullCopy)
            {
                // The ID is copied only on a full copy, so refreshing an already loaded row leaves
                // its ID untouched.
                a_target.ID = ID;
            }
            a_target.Name = Name;
            a_target.Description = Description;

            // The plain values are written first and replaced by null below. The null checks must
            // stay after these two lines, or these lines would overwrite their result.
            a_target.StartUTC = Start;
            a_target.EndUTC = End;

            // min is 0001-01-01 00:00:00 with Kind Utc. CompareTo compares ticks only and ignores
            // Kind, so a DateTime.MinValue set by Init or by a caller still matches and is stored
            // as null. A value one tick later is stored as is.
            DateTime min = new DateTime(DateTime.MinValue.Year, DateTime.MinValue.Month, DateTime.MinValue.Day, DateTime.MinValue.Hour, DateTime.MinValue.Minute, 0, DateTimeKind.Utc);
            if (End.CompareTo(min) == 0)
            {
                a_target.EndUTC = null;
            }
            if (Start.CompareTo(min) == 0)
            {
                a_target.StartUTC = null;
            }

            a_target.Annual = Annual;
            a_target.Extensions = Extensions;
        }

    } // class 

} // namespace 
