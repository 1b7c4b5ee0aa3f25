/*
 * Holds one filter group's selected filter IDs, serialized to JSON as FGID, IsFull and
 * FilterSelections, plus an unserialized full list that FilterSelections falls back to.
 */
using System.Collections.Generic;

namespace VTA {
	public class CFilterSelectionsObj {

		[Newtonsoft.Json.JsonProperty ("FGID")]
		public int m_nFGID;
		[Newtonsoft.Json.JsonProperty ("IsFull")]
		public bool m_bFull;
		[Newtonsoft.Json.JsonProperty ("FilterSelections")]
		public List<int> m_FilterSelections;
		[Newtonsoft.Json.JsonIgnore]
		public List<int> m_FilterSelectionsFull;

		[Newtonsoft.Json.JsonIgnore]
		public List<int> FilterSelections {
			get {
				// An empty explicit selection is read as the full list, so storing no IDs yields
				// every ID in m_FilterSelectionsFull.
				if(m_FilterSelections.Count > 0) {
					return m_FilterSelections;
				}
				return m_FilterSelectionsFull;
			}
		}

		public CFilterSelectionsObj() {
			m_FilterSelections= new List<int>();
			m_FilterSelectionsFull= new List<int>();
        }

        ~CFilterSelectionsObj() {
            if(m_FilterSelections != null) {
				m_FilterSelections.Clear();
			}
			m_FilterSelections = null;

            if(m_FilterSelectionsFull != null) {
				m_FilterSelectionsFull.Clear();
			}
			m_FilterSelectionsFull = null;
		}

	}
}
