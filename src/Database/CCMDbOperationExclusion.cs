/*
 * Holds one link row that assigns an operation exclusion to a queue together with a sound, and
 * copies it to and from EfCallCenterOperationExclusions. Rows are read in through the internal
 * constructor and written out with Refresh or Convert. Refresh has no partial-copy flag and writes
 * all four fields every time, including both IDs.
 */
using System;
using System.Text;

using CALBEREL.Atlas.EfDataModel;


namespace CALBEREL.Atlas.TeamDesk.Database
{
    /////////////////////////////////////////////////////////////////////////////////////////////////////// 

    [Serializable]
    internal class CCMDbOperationExclusion
    {
        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public Guid QueueID { get; private set; }

        public Guid OperationExclusionID { get; private set; }

        public Guid SoundID { get; set; }

        public string Extensions
        {
            get => m_extensions;
            // Null becomes an empty string, so Extensions never returns null.
            set => m_extensions = value ?? "";
        }
        private string m_extensions = "";

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        internal CCMDbOperationExclusion(EfCallCenterOperationExclusions a_src)
        {
            Init(a_src);
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public CCMDbOperationExclusion(Guid a_queueID, Guid a_operationExclusionID)
        {
            // InitOrClear gives random Guids to all three IDs. The two values passed in replace
            // the queue and exclusion IDs, but SoundID keeps its random value until it is set.
            InitOrClear();
            QueueID = a_queueID;
            OperationExclusionID = a_operationExclusionID;
        }
        
        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public CCMDbOperationExclusion()
        {
            // Every ID, SoundID included, starts as a fresh random Guid here, not Guid.Empty.
            InitOrClear();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public void Refresh(EfCallCenterOperationExclusions a_target)
        {
            if (a_target == null)
            {
                throw new ArgumentNullException("a_target");
            }

            a_target.QueueID = QueueID;
            a_target.OperationExclusionID = OperationExclusionID;
            a_target.SoundID = SoundID;
            a_target.Extensions = Extensions;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public EfCallCenterOperationExclusions Convert()
        {
            var target = new EfCallCenterOperationExclusions();
            // Convert is Refresh into a new entity, so both produce the same field values.
            Refresh(target);
            return target;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public override string ToString()
        {
            // Only the three IDs are printed; Extensions is left out.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(string.Format("QueueID: {0}", QueueID));
            builder.AppendLine(string.Format("OperationExclusionID: {0}", OperationExclusionID));
            builder.AppendLine(string.Format("SoundID: {0}", SoundID));
            return builder.ToString();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        private void Init(EfCallCenterOperationExclusions a_src)
        {
            if (a_src == null)
            {
                throw new ArgumentNullException("a_src");
            }

            // Fields are copied as is; only a null Extensions is turned into an empty string, by
            // its setter.
            QueueID = a_src.QueueID;
            OperationExclusionID = a_src.OperationExclusionID;
            SoundID = a_src.SoundID;
            Extensions = a_src.Extensions;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        private bool InitOrClear()
        {
            QueueID = Guid.NewGuid();
            OperationExclusionID = Guid.NewGuid();
            SoundID = Guid.NewGuid();
            Extensions = "";
            return true;
        }

    } // class 

} // namespace 
