using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace Synevel
{
    //*****************************************************************************
    //* LedLayout Class
    //* Creation Date: 06/16/11
    //* Part of: Synevel NAU
    //* 
    //* Allows the current configuration to be viewed, and edited. If user makes
    //* active changes, notifies calling form to remove and reset all LED options. 
    //* Inherits from standard Windows Form class.
    //***************************************************************************** 

    public partial class LedLayout : Form
    {
        /// <summary>
        /// Replaced by the device passed to InitializeBoard. Until then, events carry this default
        /// instance.
        /// </summary>
        private MAC device = new MAC();

        public LedLayout()
        {
            InitializeComponent();            
        }

        /// <summary>
        /// Tag payload for a colored cell: the circuit it shows and the pixel coordinates of the
        /// pixel that contains it.
        /// </summary>
        private struct LedInfoRecord
        {
            public int PositionX;
            public int PositionY;
            public int CircuitNumber;
                   
            public LedInfoRecord(int circuitNumber, int positionX, int positionY)
            {
                PositionX = positionX;
                PositionY = positionY;
                CircuitNumber = circuitNumber;
            }
        }

        #region ----- EVENT HANDLER -----
        public event LedSelectedHandler LedSelected;
        /// <summary>
        /// Listeners receive circuit -1 and position (-1, -1) with maintainFrameState false on
        /// close. A click sends the real values with true.
        /// </summary>
        public void OnLedSelected(MAC device, int circuitNumber, int positionX, int positionY, bool maintainFrameState)
        {
            if (LedSelected != null)
                LedSelected(device, circuitNumber, positionX, positionY, maintainFrameState);
        }
        #endregion

        //returns the LED position at x, y on the board, or a default position when there is none
        private LedBoard.LED_POSITION GetLedPosition(Queue<LedBoard.LED_POSITION> ledPositions, int x, int y)
        {
            foreach (LedBoard.LED_POSITION pos in ledPositions)
            {
                if (pos.PositionX == x && pos.PositionY == y)
                    return pos;
            }

            return new LedBoard.LED_POSITION();
        }

        /// <summary>
        /// resets and draws the board based on the member object board
        /// currently stored
        /// </summary>
        public void InitializeBoard(MAC device, LedBoard ledBoard)
        {
            //store the device
            this.device = device;                                                

            //begin by clearing old controls
            ledGridView.Columns.Clear();
            
            //pixel data
            int columnCount = 0;
            int rowCount = 0;
            int gridWidth = 0;
            int gridHeight = 0;
            LedBoard.LED_POSITION[,] pixels;

            List<int> circuitX = new List<int>();
            List<int> circuitY = new List<int>();            

            //get the x and y circuit dimensions
            foreach (LedBoard.LED_POSITION led in ledBoard.LedPositionQueue)
            {                
                if (!circuitX.Contains(led.PositionX))
                    circuitX.Add(led.PositionX);

                if (!circuitY.Contains(led.PositionY))
                    circuitY.Add(led.PositionY);
            }

            int side;
            int chnID;
            int row, col;
            
            //if we have a real pixel board
            if (circuitX.Count == 1 && circuitY.Count == 1)
            {          
                //get the dimensions
                side = (int)Math.Ceiling(Math.Sqrt(ledBoard.LedPositionQueue.Count));
                chnID = 0;
                // The lists are reused as index ranges 0..side-1, so their counts become the
                // per-pixel circuit grid size used below.
                circuitX.Clear();
                circuitY.Clear();

                //create the array
                pixels = new LedBoard.LED_POSITION[side, side];

                //load the circuits
                for (row = 0; row < side; row++)
                {
                    circuitY.Add(row);
                    circuitX.Add(row);

                    for (col = 0; col < side; col++)
                    {
                        // The queue is read in order with col varying fastest. Slots past the end
                        // get a default position, whose color falls to White in the drawing
                        // switch.
                        if (chnID < ledBoard.LedPositionQueue.Count)
                            pixels[col, row] = ledBoard.LedPositionQueue.ElementAt(chnID);
                        else
                            pixels[col, row] = new LedBoard.LED_POSITION();

                        chnID++;
                    }
                }                
            }
            //otherwise we have a custom built board
            else
            {
                //create the array
                pixels = new LedBoard.LED_POSITION[circuitX.Count, circuitY.Count];
                
                //sort the x and y points
                circuitX.Sort();
                circuitY.Sort();

                //load the coordinates in the array
                for (row = 0; row < circuitY.Count; row++)
                {
                    for (col = 0; col < circuitX.Count; col++)
                    {
                        pixels[col, row] = GetLedPosition(ledBoard.LedPositionQueue, circuitX[col], circuitY[row]);
                    }
                }

            }
            
            //compute the dimensions
            columnCount = (ledBoard.BoardDimensions.Width * (circuitX.Count + 1)) - 1;
            // Total row budget, including separator rows, computed the same way as columnCount.
            rowCount = (ledBoard.BoardDimensions.Height * (circuitY.Count + 1)) - 1;

            //create columns
            for (int column = 0; column < columnCount; column++)
            {
                DataGridViewColumn currColumn = new DataGridViewColumn();

                //every third column is black; .NET clips a width below the minimum to it, Mono throws
                if ((column + 1) % (circuitX.Count + 1) == 0)
                    currColumn.Width = currColumn.MinimumWidth;
                else
                    currColumn.Width = 15;                

                ledGridView.Columns.Add(currColumn);
            }

            //add rows and cells
            for (int j = 0; j < ledBoard.BoardDimensions.Height * circuitY.Count; j++)
            {
                DataGridViewRow curRow = new DataGridViewRow();
                curRow.Height = 15;

                for (int i = 0; i < ledBoard.BoardDimensions.Width * circuitX.Count; i++)
                {   
                    DataGridViewTextBoxCell singleLedCell = new DataGridViewTextBoxCell();

                    //color the associated color on the board
                    switch (pixels[i % circuitX.Count, j % circuitY.Count].CircuitColor)
                    {
                        case LedBoard.LED_COLOR.BLUE:
                            singleLedCell.Style.BackColor = Color.Aqua;
                            break;
                        case LedBoard.LED_COLOR.GREEN:
                            singleLedCell.Style.BackColor = Color.PaleGreen;
                            break;
                        case LedBoard.LED_COLOR.RED:
                            singleLedCell.Style.BackColor = Color.Pink;
                            break;
                        default:
                            singleLedCell.Style.BackColor = Color.White;
                            break;
                    }                    
                    
                    // i % circuitX.Count picks the circuit within a pixel, and i / circuitX.Count
                    // gives the pixel X. Example: with 3 circuit columns, i = 5 is circuit column
                    // 2 of pixel 1. The click handler casts this Tag back, so every colored cell
                    // needs it.
                    singleLedCell.Tag = new LedInfoRecord(pixels[i % circuitX.Count, j % circuitY.Count].CircuitNumber, i / circuitX.Count,
                                            j / circuitY.Count);
                    singleLedCell.ToolTipText = String.Format("Pixel Position: ({0},{1})", i / circuitX.Count, j / circuitY.Count);
                    curRow.Cells.Add(singleLedCell);

                    //color the spaces
                    if ((i + 1) % (circuitX.Count) == 0 && curRow.Cells.Count < ledGridView.Columns.Count)
                    {
                        singleLedCell = new DataGridViewTextBoxCell();
                        singleLedCell.Style.BackColor = Color.Black;
                        curRow.Cells.Add(singleLedCell);
                    }
                }

                ledGridView.Rows.Add(curRow);

                //every third row is black (at the minimum height, as for the columns)
                if ((j + 1) % (circuitY.Count) == 0 && ledGridView.Rows.Count < rowCount)
                {
                    curRow = new DataGridViewRow();
                    curRow.Height = curRow.MinimumHeight;

                    for (int i = 0; i < columnCount; i++)
                    {
                        DataGridViewTextBoxCell singleLedCell = new DataGridViewTextBoxCell();
                        singleLedCell.Style.BackColor = Color.Black;
                        curRow.Cells.Add(singleLedCell);
                    }

                    ledGridView.Rows.Add(curRow);
                }
            }

            //resize the DataGridView
            ledGridView.CreateGraphics().Dispose();
            foreach (DataGridViewColumn dgvc in ledGridView.Columns)
            {
                // Grid and form are sized to the exact sum of column widths and row heights
                // because scroll bars are disabled in the designer.
                gridWidth += dgvc.Width;
            }
            foreach (DataGridViewRow dgvr in ledGridView.Rows)
            {
                gridHeight += dgvr.Height;
            }
            ledGridView.Size = new System.Drawing.Size(gridWidth, gridHeight);
            Size = new Size(ledGridView.Width + 15, ledGridView.Height + 35);
            ledGridView.ClearSelection();            
        }

        //Event handlers

        /// <summary>
        /// Toggles the clicked LED between its normal and highlighted color
        /// and reports the selected circuit and position
        /// </summary>
        private void OnCellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            Color currColor = ledGridView[e.ColumnIndex, e.RowIndex].Style.BackColor;
            LedInfoRecord ledSelected;

            //Toggle LED selection between chosen color and white (de-select)
            switch (currColor.Name)
            {
                case "Pink":
                    ledGridView[e.ColumnIndex, e.RowIndex].Style.BackColor = Color.Red;
                    break;
                case "Aqua":
                    ledGridView[e.ColumnIndex, e.RowIndex].Style.BackColor = Color.Blue;
                    break;
                case "PaleGreen":
                    ledGridView[e.ColumnIndex, e.RowIndex].Style.BackColor = Color.LimeGreen;
                    break;
                case "Red":
                    ledGridView[e.ColumnIndex, e.RowIndex].Style.BackColor = Color.Pink;
                    break;
                case "Blue":
                    ledGridView[e.ColumnIndex, e.RowIndex].Style.BackColor = Color.Aqua;
                    break;
                case "LimeGreen":
                    ledGridView[e.ColumnIndex, e.RowIndex].Style.BackColor = Color.PaleGreen;
                    break;
                case "Black":
                case "White":
                    ledGridView.ClearSelection();
                    return;
            }

            ledSelected = (LedInfoRecord)ledGridView[e.ColumnIndex, e.RowIndex].Tag;
                        
            OnLedSelected(device,ledSelected.CircuitNumber, ledSelected.PositionX, ledSelected.PositionY, true);
            ledGridView.ClearSelection();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing always reports a reset, whether or not a pixel was chosen.
            OnLedSelected(device, -1, -1, -1, false);
        }
    }
}
