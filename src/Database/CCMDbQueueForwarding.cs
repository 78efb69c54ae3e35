/*
 * Holds one forwarding rule of a queue and copies it to and from EfCallCenterQueueForwardings. A
 * rule has a target queue, gateway and number, an order, an active flag, target and time types and
 * a duration. The entity's nullable target IDs become Guid.Empty here and go back to null in
 * Refresh. Its int type columns are cast to and from the two enums. Refresh writes every field
 * each time, ID and OwnerQueueID included.
 */
using System;
using System.Text;

using CALBEREL.Atlas.EfDataModel;


namespace CALBEREL.Atlas.TeamDesk.Database
{
    /////////////////////////////////////////////////////////////////////////////////////////////////////// 

    [Serializable]
    internal class CCMDbQueueForwarding
    {
        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public Guid ID { get; private set; }

        public Guid OwnerQueueID { get; private set; }

        public Guid TargetQueueID { get; set; }
        
        public Guid TargetGatewayID { get; set; }
        
        /// <summary>
        /// Unlike Extensions, this has no null check, so a null TargetNumber from the entity stays
        /// null.
        /// </summary>
        public string TargetNumber { get; set; }

        public bool IsActive { get; set; }
        
        public int Order { get; set; }
        
        public ATCallCenterForwardingTargetType TargetType { get; set; }
        
        public ATCallCenterForwardingTimeType TimeType { get; set; }
        
        public int Duration { get; set; }
        
        public string Extensions
        {
            get => m_extensions;
            set => m_extensions = value ?? "";
        }
        private string m_extensions = "";

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        internal CCMDbQueueForwarding(EfCallCenterQueueForwardings a_src)
        {
            Init(a_src);
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public CCMDbQueueForwarding(Guid a_ID, Guid a_queueID)
        {
            InitOrClear();
            ID = a_ID;
            // Replaces the random IDs that InitOrClear drew; all other fields keep the defaults it
            // set.
            OwnerQueueID = a_queueID;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public CCMDbQueueForwarding()
        {
            InitOrClear();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public void Refresh(EfCallCenterQueueForwardings a_target)
        {
            if (a_target == null)
            {
                throw new ArgumentNullException("a_target");
            }

            // ID and OwnerQueueID are written unconditionally, so refreshing a loaded row also
            // overwrites its IDs with this object's values.
            a_target.ID = ID;
            a_target.OwnerQueueID = OwnerQueueID;
            a_target.TargetQueueID = TargetQueueID;
            a_target.TargetGatewayID = TargetGatewayID;
            a_target.IsActive = IsActive;
            a_target.Order = Order;
            // Enums go out as their int values, with no range check in either direction.
            a_target.TargetType = (int)TargetType;
            a_target.TimeType = (int)TimeType;
            a_target.TargetNumber = TargetNumber;
            a_target.Duration = Duration;
            a_target.Extensions = Extensions;

            // Guid.Empty means no target. The null replaces the Guid.Empty written above, so this
            // check must come after the plain copy.
            if (TargetQueueID == Guid.Empty)
            {
                a_target.TargetQueueID = null;
            }
            if (TargetGatewayID == Guid.Empty)
            {
                a_target.TargetGatewayID = null;
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public EfCallCenterQueueForwardings Convert()
        {
            var target = new EfCallCenterQueueForwardings();
            // Refresh already copies every field, so the new entity matches this object
            // completely.
            Refresh(target);
            return target;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public override string ToString()
        {
            // Only the two IDs are printed.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(string.Format("ID: {0}", ID));
            builder.AppendLine(string.Format("OwnerQueueID: {0}", OwnerQueueID));
            return builder.ToString();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        private void Init(EfCallCenterQueueForwardings a_src)
        {
            if (a_src == null)
            {
                throw new ArgumentNullException("a_src");
            }

            ID = a_src.ID;
            OwnerQueueID = a_src.OwnerQueueID;
            IsActive = a_src.IsActive;
            Order = a_src.Order;
            // These are plain casts: an int with no enum member is kept as an unnamed enum value.
            TargetType = (ATCallCenterForwardingTargetType)a_src.TargetType;
            TimeType = (ATCallCenterForwardingTimeType)a_src.TimeType;
            TargetNumber = a_src.TargetNumber;
            Duration = a_src.Duration;
            Extensions = a_src.Extensions;

            // Null becomes Guid.Empty, the value Refresh maps back to null, so a row with no
            // target queue round-trips unchanged.
            if (!a_src.TargetQueueID.HasValue)
            {
                TargetQueueID = Guid.Empty;
            }
            else
            {
                TargetQueueID = a_src.TargetQueueID.Value;
            }

            if (!a_src.TargetGatewayID.HasValue)
            {
                TargetGatewayID = Guid.Empty;
            }
            else
            {
                TargetGatewayID = a_src.TargetGatewayID.Value;
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        private bool InitOrClear()
        {
            // ID and OwnerQueueID get random Guids while both targets stay Guid.Empty, so a
            // default object targets nothing and has a random owner ID.
            ID = Guid.NewGuid();
            OwnerQueueID = Guid.NewGuid();
            TargetQueueID = Guid.Empty;
            TargetGatewayID = Guid.Empty;
            IsActive = false;
            Order = 0;
            TargetType = ATCallCenterForwardingTargetType.Undefined;
            TimeType = ATCallCenterForwardingTimeType.Undefined;
            TargetNumber = "";
            Duration = 0;
            Extensions = "";
            return true;
        }

    } // class 

} // namespace 
