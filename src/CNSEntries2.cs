/*
 * Presents the children of one address-space branch as a filtered, browsable collection. The
 * constructor fixes the branch and builds an NSFilter from the browse flags, name filter and type.
 * Count, the indexer and enumeration each walk the branch's Children.Values and keep only the
 * elements the filter accepts. Each accepted element becomes a six-slot object array through
 * CNSEntry; if attribute IDs were set beforehand, property values fetched from the branch's root
 * are added to it. Enumeration keeps a single cursor inside the object, so GetEnum, both
 * GetEnumerator methods and foreach all share it.
 */
namespace Rt2XmlCmnSvr
{
    using Siemens.MELBOURNE_Lib;

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    using Rt2XmlCmnSvr.OpcAddressSpace;
    using Rt2XmlCmnSvr.Utilities;

    class CNSEntry
    {
        /// <summary>
        /// Holds six slots once constructed, and callers receive this array itself rather than the
        /// CNSEntry wrapper.
        /// </summary>
        public Object[] Data;

        /// <summary>
        /// Slot 0 is the element ID when a full name is requested, otherwise its Name. Slot 1 is -1
        /// for a branch node and 0 otherwise, slot 2 is true only for a node, slot 3 is 0, slot 4
        /// stays null, and slot 5 stays null unless Entry stores property values there.
        /// </summary>
        public CNSEntry(CElement element, bool bFullname)
        {
            this.Data = new Object[6];
            // IsNode alone decides the cast, so any element that is not a node is handled as a
            // leaf in slots 1 and 2.
            CBranch node = element.IsNode() ? (CBranch)element : null;
            this.Data[0] = bFullname ? element.ID : element.Name;
            this.Data[1] = node == null ? 0 : -1;
            this.Data[2] = node == null ? false : true;
            this.Data[3] = 0;
            this.Data[5] = null;
        }
    }

    class CNSEntries2 : INSEntries2, IEnumerable, IEnumerator
    {
        private int m_ExternalPosition = -1;
        private CBranch m_OpcPosition;
        /// <summary>
        /// MoveNext advances this cursor and Current reads from it, so a second pass over the same
        /// object needs Reset first.
        /// </summary>
        private IEnumerator<CElement> m_OpcEnumerator;
        private NSFilter m_Filter;
        /// <summary>
        /// When this is null or empty, Entry does not look up properties.
        /// </summary>
        private int[] m_AttributeIDs;

        public CNSEntries2(
            CBranch pos,
            string nsFilter,
            NS2_BrowseModeConstants nsOrdering,
            Object nsSpecType,
            int AttributeID)
        {
            this.m_OpcPosition = pos;

            this.m_Filter = new NSFilter(nsOrdering, nsFilter, nsSpecType);
            // The enumerator is taken once here; Count and the indexer do not use it and iterate
            // the children afresh on every call.
            this.m_OpcEnumerator = pos.Children.Values.GetEnumerator();
        }

        Object INSEntries2.AttributeIDs
        {
            get
            {
                return this.m_AttributeIDs;
            }
            set
            {
                // The value must be an int[] or null, and null turns property lookup off; any
                // other type fails the cast with InvalidCastException.
                this.m_AttributeIDs = (int[])value;
            }
        }

        Int32 INSEntries2.Count
        {
            get
            {
                return this.Count;
            }
        }

        /// <summary>
        /// Recounted on every read by filtering all children, so the cost grows with the number of
        /// children and the result follows later changes to Children.
        /// </summary>
        private int Count
        {
            get
            {
                int count = 0;
                foreach (CElement current in this.m_OpcPosition.Children.Values)
                {
                    if (this.m_Filter.Match(current))
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        Object INSEntries2.GetEnum()
        {
            return this;
        }

        IEnumerator INSEntries2.GetEnumerator()
        {
            return this;
        }

        /// <summary>
        /// Index counts only children the filter accepts: with children A, b and C, and a filter
        /// that accepts only A and C, index 1 yields C. Entry never returns null, so a null result
        /// means not found, and a negative or too-large index throws InvalidOperationException.
        /// </summary>
        Object INSEntries2.this[Int32 Index]
        {
            get
            {
                Object result = null;

                int index = 0;
                foreach (CElement current in this.m_OpcPosition.Children.Values)
                {
                    if (this.m_Filter.Match(current))
                    {
                        if (index == Index)
                        {
                            result = this.Entry(current);
                            break;
                        }
                        else
                        {
                            index++;
                        }
                    }
                }
                if (result == null)
                {
                    throw new InvalidOperationException();
                }

                return result;
            }
        }

        System.Object IEnumerator.Current
        {
            get
            {
                // Does not check the filter; it relies on MoveNext having left the cursor on a
                // matching element.
                return this.Entry(this.m_OpcEnumerator.Current);
            }
        }

        private Object Entry(CElement e)
        {
            // Absolut selects the row name: absolute browsing gives the element ID, relative
            // browsing its Name.
            CNSEntry entry = new CNSEntry(e, this.m_Filter.Absolut);

            if (this.m_AttributeIDs != null && this.m_AttributeIDs.Length > 0)
            {
                try
                {
                    Object values;
                    Object errors;
                    // Properties are looked up by element name within this branch's full path; the
                    // errors output is not kept, so slot 5 holds only the values.
                    this.m_OpcPosition.Root.GetItemProperties(e.Name, this.m_OpcPosition.FullPath, this.m_AttributeIDs, out values, out errors);
                    entry.Data[5] = values;
                }
                catch (Exception exc)
                {
                    // A failed lookup is traced and the row is still returned, with slot 5 left
                    // null.
                    Tracer.TraceError("CNSEntries2.Current exception 0x{0:X} '{1}' in AddressSpace.GetItemProperties", Marshal.GetExceptionCode(), exc.Message);
                }
            }

            return entry.Data;
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            bool bMatches = false;

            this.m_ExternalPosition++;
            // The result of this step is not checked; the loop below inspects Current and skips
            // non-matching elements until one matches or advancing fails.
            this.m_OpcEnumerator.MoveNext();
            while ( true )
            {
                CElement item = this.m_OpcEnumerator.Current;
                // A null Current ends the search with false.
                if (item == null)
                {
                    break;
                }
                if (this.m_Filter.Match(item))
                {
                    bMatches = true;
                    break;
                }
                if (!this.m_OpcEnumerator.MoveNext())
                {
                    break;
                }
            }
            return bMatches;
        }

        void System.Collections.IEnumerator.Reset()
        {
            this.m_ExternalPosition = -1;
            // Also needed before enumerating again, because every enumerator handed out is this
            // same object.
            this.m_OpcEnumerator.Reset();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }

        private struct NSFilter
        {
            private NS2_BrowseModeConstants m_ElemTy;
            private string m_NameFilter;
            private Regex m_RegularExpression;
            private Object m_SpecTy;
            private bool m_Absolut;
            private NS2_BrowseModeConstants m_SortCrit;
            //================================================================
            // Summary: Ordering
            //================================================================
            private NS2_BrowseModeConstants m_Ordering;

            /// <summary>
            /// Splits the browse-mode flags into independent settings; within each group the flags
            /// are tested in the order shown, and the first one present wins.
            /// </summary>
            public NSFilter(NS2_BrowseModeConstants nsOrdering, string nsFilter, Object nsSpecType)
            {
                // Element type filter
                this.m_ElemTy = NS2_BrowseModeConstants.OPC_NS_BRANCHS_AND_LEAFS;
                // If none of the three element-type flags is present, the default keeps both
                // branches and leaves.
                if ((nsOrdering & NS2_BrowseModeConstants.OPC_NS_BRANCHS_AND_LEAFS) == NS2_BrowseModeConstants.OPC_NS_BRANCHS_AND_LEAFS)
                {
                    this.m_ElemTy = NS2_BrowseModeConstants.OPC_NS_BRANCHS_AND_LEAFS;
                }
                else if ((nsOrdering & NS2_BrowseModeConstants.OPC_NS_LEAFS) == NS2_BrowseModeConstants.OPC_NS_LEAFS)
                {
                    this.m_ElemTy = NS2_BrowseModeConstants.OPC_NS_LEAFS;
                }
                else if ((nsOrdering & NS2_BrowseModeConstants.OPC_NS_BRANCHS) == NS2_BrowseModeConstants.OPC_NS_BRANCHS)
                {
                    this.m_ElemTy = NS2_BrowseModeConstants.OPC_NS_BRANCHS;
                }

                this.m_NameFilter = nsFilter;
                this.m_RegularExpression = null;
                // An empty filter or "*" leaves no expression, so Match accepts every name.
                // nsFilter must not be null, because its Length is read.
                if (this.m_NameFilter.Length > 0 && this.m_NameFilter != "*")
                {
                    try
                    {
                        // A valid pattern is used as a .NET regular expression without anchors, so
                        // "Lev" matches any name that contains it.
                        this.m_RegularExpression = new Regex(this.m_NameFilter);
                    }
                    catch (ArgumentException)
                    {   // no regular expression but a wildcard filter such as "*Level": * any characters, ? one
                        // For "*Level" the Regex constructor throws, escaping gives \*Level, and
                        // the replacements yield ^.*Level$, which accepts "TankLevel" but not
                        // "LevelHigh".
                        this.m_RegularExpression = new Regex("^" + Regex.Escape(this.m_NameFilter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
                    }
                }

                // Specialized type filter
                this.m_SpecTy = nsSpecType;

                // Absolut / Relative
                if ((nsOrdering & NS2_BrowseModeConstants.OPC_NS_RELATIVE) == NS2_BrowseModeConstants.OPC_NS_RELATIVE)
                {
                    this.m_Absolut = false;
                }
                else
                {
                    this.m_Absolut = true;
                }

                // SortCrit
                this.m_SortCrit = 0;
                // NAME is tested before DISPLAY_NAME, so NAME is kept when both are set; with
                // neither set, the criterion stays 0.
                if ((nsOrdering & NS2_BrowseModeConstants.OPC_NS_SORTCRIT_NAME) == NS2_BrowseModeConstants.OPC_NS_SORTCRIT_NAME)
                {
                    this.m_SortCrit = NS2_BrowseModeConstants.OPC_NS_SORTCRIT_NAME;
                }
                else if ((nsOrdering & NS2_BrowseModeConstants.OPC_NS_SORTCRIT_DISPLAY_NAME) == NS2_BrowseModeConstants.OPC_NS_SORTCRIT_DISPLAY_NAME)
                {
                    this.m_SortCrit = NS2_BrowseModeConstants.OPC_NS_SORTCRIT_DISPLAY_NAME;
                }

                // Ordering
                this.m_Ordering = 0;
                if ((nsOrdering & NS2_BrowseModeConstants.OPC_NS_DESCENDING_ORDER) == NS2_BrowseModeConstants.OPC_NS_DESCENDING_ORDER)
                {
                    this.m_Ordering = NS2_BrowseModeConstants.OPC_NS_DESCENDING_ORDER;
                }
            }

            /// <summary>
            /// An element must pass the element-type test and then, if an expression exists, the
            /// name test. The name test uses Name, never ID, even when the row shows the ID.
            /// </summary>
            public bool Match(CElement element)
            {
                bool ret = true;

                // Element type filter
                if (ret)
                {
                    // Only the LEAFS and BRANCHS settings exclude anything; the combined setting
                    // lets both kinds through to the name test.
                    if (this.m_ElemTy == NS2_BrowseModeConstants.OPC_NS_LEAFS)
                    {
                        if (element.IsNode())
                        {
                            ret = false;
                        }
                    }
                    else if (this.m_ElemTy == NS2_BrowseModeConstants.OPC_NS_BRANCHS)
                    {
                        if (element.IsLeaf())
                        {
                            ret = false;
                        }
                    }
                }

                if (ret && this.m_RegularExpression != null)
                {
                    Match match = this.m_RegularExpression.Match(element.Name);
                    ret = match.Success;
                }

                return ret;
            }

            public bool Absolut
            {
                get
                {
                    return this.m_Absolut;
                }
            }
        }
    }
}
