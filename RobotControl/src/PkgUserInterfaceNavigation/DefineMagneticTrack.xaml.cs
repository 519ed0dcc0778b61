/*
 * Lets the user build a magnetic track as an ordered list of markers, each a left stripe count, a
 * right stripe count and an instruction, and preview the pending marker as stripes on a canvas.
 * The counts come from the LeftMarker and RightMarker controls and the instruction from the combo
 * box. AddMarker_Click appends each marker to both the list box and the MagneticTrack model, which
 * must stay in step index for index. The track can start empty or be loaded from XML. Confirm
 * saves it and closes, and the caller then reads the resulting name through GetTrackName.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RobotControl.DataTypes;
using RobotControl.PkgUserInterfaceNavigation.Mission;
using Line = System.Windows.Shapes.Line;

namespace RobotControl.PkgUserInterfaceNavigation
{
    public partial class DefineMagneticTrack : Window
    {
        /// <summary>
        /// Marker store. Row i of MarkerList_Panel shows marker i here, so every add, delete and
        /// clear touches both.
        /// </summary>
        MagneticTrack m_TrackDefinition;

        /// <summary>
        /// Pending marker: [0] is the left stripe count and [1] the right, taken from the controls
        /// or from a selected list row.
        /// </summary>
        int[] m_marker = new int[2];
        string m_name = "";
        /// <summary>
        /// Instruction code as TurnToXMLLine labels it: 0 Follow Left, 1 Follow Right, 2 Stop.
        /// ResetSelection sets -1 for none chosen.
        /// </summary>
        int m_instruction = 1; 

        public DefineMagneticTrack()
        {
            InitializeComponent();

            m_TrackDefinition = new MagneticTrack();
            // Draws the preview for counts 0 and 0, which shows only the full-height arrow.
            UpdateMarkerPreview();
        }

        public DefineMagneticTrack(string filename)
        {
            InitializeComponent();
            m_TrackDefinition = new MagneticTrack();

            //if user doesn't specify whole path
            if (!System.IO.Path.IsPathRooted(filename))
            {
                // A relative name is taken from the tracks folder, so "a.xml" becomes
                // TracksBaseDir joined with "a.xml".
                filename = System.IO.Path.Combine(PathSingleton.Instance.TracksBaseDir, filename);
            }

            string trackName = m_TrackDefinition.LoadFromXML(filename);
            // A null or empty name keeps m_name as "".
            if (!String.IsNullOrEmpty(trackName))
            {
                m_name = trackName;
            }

            // Rebuilds the rows in model order so list and model indices match.
            for (int i = 0; i < m_TrackDefinition.Count(); i++)
            {
                MagneticMarker tempMarker = m_TrackDefinition.GetMarkerAt(i);
                var item = new ListBoxItem();
                item.Content = TurnToXMLLine(tempMarker.LeftCount, tempMarker.RightCount, tempMarker.Instruction); ;
                MarkerList_Panel.Items.Add(item);

            }

            ResetSelection();
            UpdateMarkerPreview();
        }

        /// <summary>
        /// Read after the window closes: the loaded or saved name, "UnmarkedTrack" when an empty
        /// track was confirmed, or "" otherwise.
        /// </summary>
        public string GetTrackName()
        {
            return m_name;
        }

        public void MarkerDefinition_Changed(object sender, RoutedEventArgs e)
        {
            // The null guards let this run while the XAML is still loading and some named controls
            // are still null. An empty control gives 0.
            if (LeftMarker != null) m_marker[0] = LeftMarker.Value.GetValueOrDefault();
            if (RightMarker != null) m_marker[1] = RightMarker.Value.GetValueOrDefault();
            UpdateButtons();
            UpdateMarkerPreview();
        }

        public void LoadTrackFile_Click(object sender, RoutedEventArgs e)
        {
            // Both sides are cleared before loading so the rows rebuilt below match only what the
            // load put into the model.
            MarkerList_Panel.Items.Clear();
            m_TrackDefinition.Clear();
            ResetSelection();

            string trackName = m_TrackDefinition.UserLoadFromXML();

            if (!String.IsNullOrEmpty(trackName))
            {
                m_name = trackName;
            }

            for (int i = 0; i < m_TrackDefinition.Count(); i++)
            {
                MagneticMarker tempMarker = m_TrackDefinition.GetMarkerAt(i);
                var item = new ListBoxItem();
                item.Content = TurnToXMLLine(tempMarker.LeftCount, tempMarker.RightCount, tempMarker.Instruction);
                MarkerList_Panel.Items.Add(item);

            }

            ResetSelection();
        }

        public void SelectedInstruction_Changed(object sender, RoutedEventArgs e)
        {
            // Any index outside 0 to 2, such as -1 when ResetSelection clears the combo, leaves
            // m_instruction unchanged.
            switch (((ComboBox)sender).SelectedIndex)
            {
                case 0: m_instruction = 0;
                    break;
                case 1: m_instruction = 1;
                    break;
                case 2: m_instruction = 2;
                    break;
            }
            UpdateButtons();
        }

        private void UpdateMarkerPreview()
        {
            // Redraws from scratch: a black-and-white stripe column for each side of a 50-wide
            // centre column, plus an upward arrow in the centre.
            if (MarkerPreview != null)
            {
                MarkerPreview.Children.Clear();
                double height = MarkerPreview.Height;
                double width = 50;

                //First SET

                //Set number of rectangles
                int count = m_marker[0] + m_marker[0] + - 1;
                //Calculate the height
                double rectHeight = height / count;
                //Calculate the start left sit
                double left = (MarkerPreview.Width - width) / 2;

                // zeroIndex is the middle stripe, placed at the vertical centre. A left count of 3
                // gives count 5 and zeroIndex 2, so stripes 0 to 4 sit at -2 to +2 stripe heights
                // from centre.
                int zeroIndex;

                //Start coordinate of rectangles line
                double topStartPosition;

                if (count > 1) zeroIndex = count / 2;
                else zeroIndex = 0;


                for (int i = 0; i < count; i++)
                {
                    Rectangle r = new Rectangle();
                    r.Height = rectHeight;
                    r.Width = width;
                    // Even stripes are black and odd ones white, so n black stripes alternate with
                    // n-1 white gaps, beginning and ending black.
                    if (i % 2 == 0)
                    {
                        r.Fill = Brushes.Black;   
                    }
                    else
                    {
                        r.Fill = Brushes.White;
                    }
                    MarkerPreview.Children.Add(r);
                    topStartPosition = (MarkerPreview.Height - r.Height) / 2;
                    Canvas.SetTop(r, topStartPosition + (i - zeroIndex) * rectHeight);
                    //find left edge
                    Canvas.SetLeft(r, left - width);
                }

                //Second SET


                count = m_marker[1] + m_marker[1] - 1;
                rectHeight = height / count;
                // Computed once here and reused below for the right stripes and for the arrow's
                // position.
                topStartPosition = (MarkerPreview.Height - rectHeight) / 2;

                if (count > 1) zeroIndex = count / 2;
                else zeroIndex = 0;

                for (int i = 0; i < count; i++)
                {
                    Rectangle r = new Rectangle();
                    r.Height = rectHeight;
                    r.Width = width;
                    if (i % 2 == 0)
                    {
                        r.Fill = Brushes.Black;
                    }
                    else
                    {
                        r.Fill = Brushes.White;
                    }
                    MarkerPreview.Children.Add(r);
                    Canvas.SetTop(r, topStartPosition + (i - zeroIndex) * rectHeight);
                    // The right set sits one column width right of the centre column.
                    Canvas.SetLeft(r, left + width);
                }


                // A right count of 0 gives count -1, so no stripes are drawn. rectHeight becomes
                // -H and topStartPosition becomes H, where H is the canvas height. The arrow below
                // then runs from Y 0 to Y H, the full canvas.
                if (count == -1)
                {
                    Line l = new Line();
                    l.X1 = left + width / 2;
                    l.Y2 = topStartPosition - height;
                    l.Y1 = l.Y2 + height;
                    l.X2 = left + width / 2;
                    l.StrokeThickness = 1;
                    l.Stroke = Brushes.Black;

                    
                    // Arrowhead 18 wide and 16 tall, with its tip at the line's top end Y2, closed
                    // by repeating the tip.
                    Polygon p = new Polygon();

                    Point p1 = new Point(l.X2, l.Y2);
                    Point p2 = new Point(l.X2+9, l.Y2+16);
                    Point p3 = new Point(l.X2-9, l.Y2+16);
                    Point p4 = new Point(l.X2, l.Y2);

                    p.Points.Add(p1);
                    p.Points.Add(p2);
                    p.Points.Add(p3);
                    p.Points.Add(p4);
                    p.Fill = Brushes.Black;


                    MarkerPreview.Children.Add(l);
                    MarkerPreview.Children.Add(p);
                }
                else
                {
                    Line l = new Line();
                    l.X1 = left + width / 2;
                    // The arrow runs from the top of the first right stripe to the bottom of the
                    // last. A right count of 2 gives count 3 and zeroIndex 1, so it spans three
                    // stripe heights centred on the canvas.
                    l.Y2 = topStartPosition - rectHeight * zeroIndex;
                    l.Y1 = l.Y2 + rectHeight * count;
                    l.X2 = left + width / 2;
                    l.StrokeThickness = 1;
                    l.Stroke = Brushes.Black;


                    Polygon p = new Polygon();

                    Point p1 = new Point(l.X2, l.Y2);
                    Point p2 = new Point(l.X2 + 9, l.Y2 + 16);
                    Point p3 = new Point(l.X2 - 9, l.Y2 + 16);
                    Point p4 = new Point(l.X2, l.Y2);

                    p.Points.Add(p1);
                    p.Points.Add(p2);
                    p.Points.Add(p3);
                    p.Points.Add(p4);
                    p.Fill = Brushes.Black;


                    MarkerPreview.Children.Add(l);
                    MarkerPreview.Children.Add(p);
                }

            }
        }

        public void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The list index doubles as the model index because the two are kept parallel.
            int index = MarkerList_Panel.SelectedIndex;
            m_TrackDefinition.RemoveMarker(index);
            MarkerList_Panel.Items.RemoveAt(index);
            ResetSelection();
        }

        public void ListBoxChanged(object sender, RoutedEventArgs e)
        {
            UpdateButtons();
            int index = MarkerList_Panel.SelectedIndex;
            // Skips index -1, which occurs when the selection is cleared.
            if (index >= 0 && index < m_TrackDefinition.Count())
            {
                // The fields and preview take the stored marker; the count and instruction
                // controls keep their current values.
                MagneticMarker tempMarker = m_TrackDefinition.GetMarkerAt(index);
                m_marker[0] = tempMarker.LeftCount;
                m_marker[1] = tempMarker.RightCount;
                m_instruction = tempMarker.Instruction;
                UpdateMarkerPreview();
            }
        }


        private void ResetSelection()
        {
            // Clearing these controls can fire their change handlers, so the fields are set
            // afterwards to end at 0, 0 and -1.
            if (MarkerList_Panel != null) MarkerList_Panel.SelectedItem = null;
            if (LeftMarker != null) LeftMarker.Value = 0;
                if (RightMarker != null) RightMarker.Value = 0;
                    if (InstructionComboBox != null) InstructionComboBox.SelectedItem = null;
            
            m_marker[0] = 0;
            m_marker[1] = 0;
            m_instruction = -1;
            UpdateMarkerPreview();
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Delete needs a selected row and Clear needs at least one row.
            if (MarkerList_Panel != null)
            {
                if (MarkerList_Panel.SelectedItem != null)
                {
                    DeleteButton.IsEnabled = true;
                }
                else
                {
                    DeleteButton.IsEnabled = false;
                }

                if (MarkerList_Panel.Items.Count > 0)
                {
                    ClearButton.IsEnabled = true;
                }
                else
                {
                    ClearButton.IsEnabled = false;
                }
            }

            if (AddMarker != null )
            {
                // Add needs a nonzero count on either side and a chosen instruction. A null Value
                // compares as not greater than 0.
                if ((LeftMarker.Value > 0 || RightMarker.Value > 0) && InstructionComboBox.SelectedItem != null)
                {
                    AddMarker.IsEnabled = true;
                }
                else
                {
                    AddMarker.IsEnabled = false;
                }
            }
        }

        public void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            MarkerList_Panel.Items.Clear();
            m_TrackDefinition.Clear();
            ResetSelection();
        }

        public void AddMarker_Click(object sender, RoutedEventArgs e)
        {

            var item = new ListBoxItem();
            // The row and the model entry are appended together so their indices stay parallel.
            item.Content = TurnToXMLLine(m_marker[0], m_marker[1], m_instruction);
            MarkerList_Panel.Items.Add(item);

            m_TrackDefinition.AddMarker(m_marker[0], m_marker[1], m_instruction);
            ResetSelection();
        }

        public void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty track is not saved and closes under the name "UnmarkedTrack".
            if (m_TrackDefinition.Count() > 0)
            {
                string temp = m_TrackDefinition.SaveAsXML(m_name);

                // A null result from SaveAsXML keeps the window open and the name unchanged.
                if (temp != null)
                {
                    m_name = temp;
                    Close();
                }
            }
            else
            {
                m_name = "UnmarkedTrack";
                Close();
            }
        }
        
        /// <summary>
        /// Builds the list row text. The ID packs both counts as left*10+right, so left 2, right 3
        /// and instruction 1 give ` MarkerID="23" Instruction="Follow Right"`. An instruction
        /// outside 0 to 2 leaves the text ending after `Instruction="`.
        /// </summary>
        private string TurnToXMLLine(int leftCount, int rightCount, int instructionID)
        {
            string lineToReturn = "";

            int id = leftCount*10 + rightCount;
            lineToReturn += " MarkerID=\"";
            lineToReturn += id;
            lineToReturn += "\"";

            lineToReturn += " Instruction=\"";

            switch (instructionID)
            {
                case 0:
                    lineToReturn += "Follow Left\" ";
                    break;
                case 1:
                    lineToReturn += "Follow Right\"";
                    break;
                case 2:
                    lineToReturn += "Stop\" ";
                    break;
            }


            return lineToReturn;
        }
    }
}
