/*
 * Records a delete edit as index/XML pairs, kept sorted by ascending index after each Add so that
 * positional reads return them lowest index first. IsPartOfCutOperation is a caller-set flag with
 * no effect inside the class.
 */
using System;
using System.Collections.Generic;

namespace RobotControl.ProgramEditor {
    public sealed class DeleteOperation : EditOperation {
        public bool IsPartOfCutOperation { get; set; }

        public void Add(int index,
                        string xml) {
            var element = new Element {
                Index = index,
                Xml = xml
            };
            MyElements.Add(element);
            // Re-sorting on every Add means insertion order is lost. For example, Add(5, a) then
            // Add(2, b) gives Index(0) = 2. Sort order among equal indices is not guaranteed.
            MyElements.Sort();
        }

        public int CountElements => MyElements.Count;

        /// <summary>
        /// idx is a position in the sorted list, not a program index; out-of-range values throw.
        /// </summary>
        public int Index(int idx) {
            return MyElements[idx].Index;
        }

        public string CommandXml(int idx) {
            return MyElements[idx].Xml;
        }

        public override string ToString() {
            // Lists the stored indices in ascending order.
            var str = $"DeleteOperation {CountElements} commands:";
            foreach (var element in MyElements) {
                str += " " + element.Index;
            }

            return str;
        }

        #region private members

        private readonly List<Element> MyElements = new List<Element>();

        private struct Element : IComparable<Element> {
            public int    Index;
            public string Xml;

            public int CompareTo(Element other) {
                return Index.CompareTo(other.Index);
            }
        }

        #endregion
    }
}
