/*
 * Holds a track's metadata plus a fixed-size leaderboard of records sorted by time. Records come
 * in through AddRecord, which inserts by finish time and pushes the slowest entry off the end.
 * Empty slots read as infinite time, so they sort after filled ones. The getters and counters read
 * this order from the front (best) or from the back.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;


namespace TrackMasters.Shared
{
	[Serializable]
	public class TrackInfo
	{
        public const byte LEADERBOARD_DEFAULT_LENGTH = 10;

        #region Types
        /// <summary>
        /// Enum fields are serialized as their numeric values, so inserting or reordering members
        /// changes how stored tracks read back.
        /// </summary>
        public enum EEnvironmentType
        {
            CITY,
            DESERT,
            VILLAGE,
            ICE,
            Town,
            Alpine,
            Underwater,
            Radio
        }

        public enum ELightSettingType
        {
            DAY,
            NOON,
            NIGHT
        }

        public enum EValidity
        {
            VALID,
            UNFINISHABLE,
            WRONG_VERSION,
            DAMAGED
        }
        #endregion

        #region Public properties
        public string author;
		public string trackName;
		public Guid id;
        public byte version;
        public ELightSettingType lightSetting;
		public EEnvironmentType environment;
		public EValidity validity = EValidity.UNFINISHABLE;
		public bool isProtected;
		public DateTime createTime;
		public string onlineID = string.Empty;
        public Leaderboard leaderboard = new Leaderboard( LEADERBOARD_DEFAULT_LENGTH );
        public bool containsCustomTrackparts;
        public byte rotation;
        #endregion

        #region Property getters
        /// <summary>
        /// Length is the slot count, not the filled count. On a board with no records this yields
        /// PositiveInfinity from the empty first slot.
        /// </summary>
        public double BestFinishTime => leaderboard.Length > 0 ? leaderboard[0].FinishTime : 0;
		public string BestScoreHolder => leaderboard.Length > 0 ? leaderboard[0].ScoreHolder : string.Empty;
		public Record LastRecord => leaderboard[(byte)(leaderboard.Length-1)];
        #endregion

		public byte AddRecord( Record record )
		{
		    return leaderboard.AddRecord( record );
		}

		/// <summary>
		/// Scans from the last slot back. If every slot is empty, it returns slot 0, which is
		/// itself empty.
		/// </summary>
		public Record GetLastNonEmptyRecord()
		{
			Record result = default(Record);
			for(int i = leaderboard.Length-1; i >= 0; i--)
			{
				result = leaderboard[(byte)i];
				if (!result.IsEmpty)
					break;
			}
			return result;
		}

		/// <summary>
		/// Returns the index of the last filled slot plus one, so slots 0 to 2 filled gives 3. This
		/// equals the filled count when records are packed at the front, as AddRecord keeps them.
		/// </summary>
		public byte GetNonEmptyScoresCount()
		{
            for(int i = leaderboard.Length - 1; i >= 0; i--)
            {
                if(!leaderboard[(byte)i].IsEmpty)
                {
                    return (byte)(i+1);
                }
            }
            return 0;
		}

		public void ClearLeaderboard()
		{
			// A new board always has the default length, whatever length the old one had.
			leaderboard =  new Leaderboard( LEADERBOARD_DEFAULT_LENGTH );
        }

		public override string ToString()
		{
		    return $"{trackName}:{id}[{onlineID ?? "NULL"}] by {author} ({environment}/{lightSetting}) - version {version} - created {createTime.ToLongDateString()}";
		}

		/// <summary>
		/// Sorted record container
		/// </summary>
		[Serializable]
		public class Leaderboard: IEnumerable<Record>
		{
			private Record[] records;
			public Record this[byte i]
			{
				get { return records[i]; }
				set { records[i] = value; }
			}
			public byte Length { get { return (byte)records.Length; } }

			public Leaderboard(byte length)
			{
				records = new Record[length];
			}

			public byte AddRecord( Record record )
			{
                // Example: with board [10, 20, empty, ...] and a new 15, slot 0 stays and slot 1
                // takes 15. 20 moves to slot 2, each later entry shifts down one, the last one
                // falls off, and the method returns 1.
                byte recordIdx = Length; // stays past the end when the record is not placed
                bool found = false;
                Record recordCatcher = record;
				for(byte i = 0; i < Length; i++)
				{
					if (found)
					{
						Record displacedRecord = this[i];
						this[i] = recordCatcher;
						recordCatcher = displacedRecord;
						continue;
					}

					// The test is strictly greater, so an equal time goes after existing ones. An
					// empty record reads infinity and is never placed, so the method returns
					// Length.
					if(this[i].FinishTime > record.FinishTime)
					{
						Record displacedRecord = this[i];
						this[i] = record;
						recordCatcher = displacedRecord;
                        recordIdx = i;
						found = true;
					}
				}

                return recordIdx;
            }

		    public override string ToString()
		    {
		        // Ranks count only non-empty records, and FinishTime is treated as milliseconds.
		        return string.Join( "\n", records.Where( o => !o.IsEmpty ).Select( (record, index) => $"#{index + 1} {record.ScoreHolder} ({TimeSpan.FromMilliseconds( record.FinishTime ):mm\\:ss\\:fff})" ));
		    }

            public IEnumerator<Record> GetEnumerator()
            {
				return ((IEnumerable<Record>)records).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
				return records.GetEnumerator();
            }
        }

		/// <summary>
		/// Record struct to store a record
		/// </summary>
		[Serializable]
		public struct Record
		{
			private string scoreHolder;
			private double finishTime;

			/// <summary>
			/// default(Record) is empty because finishTime is 0, which short-circuits before
			/// scoreHolder is read.
			/// </summary>
			public bool IsEmpty => finishTime == 0 || scoreHolder.Length == 0;
			public double FinishTime
			{
				get { return IsEmpty ? double.PositiveInfinity : finishTime; }
				set { this.finishTime = value; }
			}
			public string ScoreHolder { get { return scoreHolder ?? string.Empty; } }

			public Record(double finishTime, string scoreHolder)
			{
				this.finishTime = finishTime;
				this.scoreHolder = scoreHolder;
			}

			public override string ToString()
			{
				return (!IsEmpty) ? $"[{ScoreHolder}] ({TimeSpan.FromMilliseconds(FinishTime):mm\\:ss\\:fff})" : "[EMPTY RECORD]";
			}

			/// <summary>
			/// Empty records both read PositiveInfinity, so they compare equal exactly when their
			/// names match.
			/// </summary>
			public static bool operator ==(Record a, Record b)
			{
				return a.FinishTime == b.FinishTime && a.ScoreHolder == b.ScoreHolder;
			}

			public static bool operator !=(Record a, Record b)
			{
				return !(a==b);
			}

			public override bool Equals(object obj)
			{
				if (obj is Record)
				{
					Record record = (Record)obj;
					return this == record;
				}
				else return false;
			}
		}
	}
}
