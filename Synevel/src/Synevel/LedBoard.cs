/*
 * Keeps a board's size in pixels and a queue of LED circuits, built from a flat byte map or copied
 * from another queue. IsEqualTo compares two boards on both.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Synevel
{
    /// <summary>
    /// The LED board of a module: its size in pixels and the circuits (LEDs) of each pixel.
    /// </summary>
    public class LedBoard
    {
        private Size boardDimensions;
        private Queue<LED_POSITION> ledPositionQueue;

        /// <summary>
        /// A board whose map holds (circuit number, color) pairs, all at pixel position (0, 0).
        /// </summary>
        public LedBoard(Device device, int width, int height, byte[] map)
        {
            boardDimensions = new Size(width, height);
            ledPositionQueue = new Queue<LED_POSITION>();
            // Bytes are read as pairs (circuit, color), and a trailing odd byte is dropped: map
            // {5, 1, 6, 3, 9} gives circuit 5 RED and circuit 6 BLUE. A color byte above 3 is kept
            // as an unnamed LED_COLOR value.
            for (int i = 0; i + 1 < map.Length; i += 2)
                ledPositionQueue.Enqueue(new LED_POSITION((LED_COLOR)map[i + 1], map[i], 0, 0));
        }

        public LedBoard(Device device, byte hPixels, byte vPixels, Queue<LED_POSITION> ledPositions)
        {
            boardDimensions = new Size(hPixels, vPixels);
            // The queue is copied, so later changes to the caller's queue leave the board alone; a
            // null queue gives an empty board.
            ledPositionQueue = new Queue<LED_POSITION>(ledPositions ?? new Queue<LED_POSITION>());
        }

        public Size BoardDimensions
        {
            get { return boardDimensions; }
        }

        public Queue<LED_POSITION> LedPositionQueue
        {
            // This is the live queue, so dequeuing from it empties the board itself.
            get { return ledPositionQueue; }
        }

        public bool IsEqualTo(LedBoard other)
        {
            // Order counts: the same LEDs in another order compare unequal. A null other throws.
            return boardDimensions == other.boardDimensions && ledPositionQueue.SequenceEqual(other.ledPositionQueue);
        }

        public enum LED_COLOR
        {
            WHITE = 0,
            RED = 1,
            GREEN = 2,
            BLUE = 3,
        }

        public struct LED_POSITION
        {
            public LED_COLOR CircuitColor;
            public byte CircuitNumber;
            public byte PositionX;
            public byte PositionY;

            public LED_POSITION(LED_COLOR circuitColor, byte circuitNumber, byte positionX, byte positionY)
            {
                CircuitColor = circuitColor;
                CircuitNumber = circuitNumber;
                PositionX = positionX;
                PositionY = positionY;
            }
        }
    }
}
