/*
 * Smooths a stream of dataframes by averaging over a window of recent frames. With capacity 1
 * every frame goes straight to output_delegate. Otherwise input stores a clone of each frame,
 * newest first. Once the window is full, each new frame first causes the stored frames to be
 * averaged into one outbound frame, then the oldest frame is dropped and the new one stored.
 * set_capacity and clear empty the window, so averaging starts over.
 */
using System;
using System.Collections.Generic;
using RALVEREL.DataStructs;

namespace GUI_TLx493D.DataStructs
{
    public class FilterRollingAverage
    {
        private volatile Int16 capacity;
        private volatile Int16 size;
        private LinkedList<DataframeTLx493D> data;
        /// <summary>
        /// A single instance is overwritten on every output, so receivers get the same object each
        /// time.
        /// </summary>
        private DataframeTLx493D frame_outbound = new DataframeTLx493D();

        public Action<DataframeTLx493D> output_delegate;

        public FilterRollingAverage()
        {
            this.capacity = 1;
            this.data = new LinkedList<DataframeTLx493D>();
        }

        public void input(DataframeTLx493D newframe)
        {
            bool output = false;

            if (capacity == 1)
            {
                output_delegate?.Invoke(newframe);
            }
            else
            {
                // Example with capacity 3: frames 1 to 3 only fill the window, and frame 4 outputs
                // the average of 1, 2 and 3 (not 4), then replaces frame 1.
                if (size == capacity)
                {
                    data_average_to_frame_outbound();
                    output = true;
                    data.RemoveLast();
                }
                else
                {
                    ++size;
                }

                // The clone keeps the stored frame unchanged if the caller reuses its frame
                // object.
                data.AddFirst((DataframeTLx493D)newframe.Clone());
            }

            if (output)
                output_delegate?.Invoke(frame_outbound);
        }

        public void clear()
        {
            data.Clear();
            size = 0;
        }

        public void set_capacity(Int16 newcapacity)
        {
            // Capacities below 1 throw; 1 means frames pass through unfiltered.
            if (newcapacity < 1)
                throw new Exception("[FilterRollingAverage][set_size] size must be != 0");

            data.Clear();
            size = 0;
            capacity = newcapacity;
        }

        private void data_average_to_frame_outbound()
        {
            double x_mT = 0;
            double y_mT = 0;
            double z_mT = 0;
            double temp_C = 0;
            Int64 x_LSB = 0;
            Int64 y_LSB = 0;
            Int64 z_LSB = 0;
            
            foreach (DataframeTLx493D curr in data)
            {
                x_mT += curr.x_mT;
                y_mT += curr.y_mT;
                z_mT += curr.z_mT;
                temp_C += curr.temp_C;
                x_LSB += curr.x_LSB;
                y_LSB += curr.y_LSB;
                z_LSB += curr.z_LSB;
            }

            // Only called when size equals capacity, which is at least 2 here, so the divisor is
            // never zero.
            frame_outbound.x_mT = (float)(x_mT / size);
            frame_outbound.y_mT = (float)(y_mT / size);
            frame_outbound.z_mT = (float)(z_mT / size);
            frame_outbound.temp_C = (float)(temp_C / size);
            // The sums use 64 bits so adding many Int16 values cannot overflow, and their mean
            // fits back into Int16. Integer division truncates toward zero, so a sum of -5 over 2
            // gives -2.
            frame_outbound.x_LSB = (Int16)(x_LSB / size);
            frame_outbound.y_LSB = (Int16)(y_LSB / size);
            frame_outbound.z_LSB = (Int16)(z_LSB / size);
        }
    }
}
