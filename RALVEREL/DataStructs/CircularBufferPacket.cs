/*
 * Passes fixed-size packets from one producer to one consumer by swapping packet references
 * instead of copying payloads. The producer fills buff_in and calls Add, which trades it for the
 * empty packet in the ring slot at the tail. The consumer calls Peek, which blocks until a slot is
 * filled and trades that slot's packet into buff_out. Size counts filled slots, and two events
 * gate the sides: one is set while there is room and the other while there is data. init must run
 * first, and disable wakes a blocked Peek and makes both calls return false.
 */
using System;
using System.Threading;

namespace RALVEREL.DataStructs
{
    public class CircularBufferPacket
    {
        /// <summary>
        /// Bytes allocated for each packet's payload; init reads it, so set it before init.
        /// </summary>
        public uint ReadingPayloadSizeMax { get; set; } = 100;
        /// <summary>
        /// Number of ring slots; init copies it into Capacity and rejects values below 2.
        /// </summary>
        public uint ReadingCountMax { get; set; } = 100;

        public CircularBufferPacket()
        {
            _head = 0;
            _tail = 0;
            _size = 0;
        }

        public void init()
        {
            if (ReadingCountMax < 2) throw new ArgumentException("Buffer Capacity must be at least 2.");
            _capacity = ReadingCountMax;
            buffer_full = false;

            // Every packet is allocated here, and Add and Peek only swap references among buff_in,
            // buff_out and the slots, so each packet keeps its payload buffer.
            _buff_in            = new Packet(ReadingPayloadSizeMax);
            _buff_out           = new Packet(ReadingPayloadSizeMax);
            _buff_intermediate  = new Packet[ReadingCountMax];
            for (int i = 0; i < ReadingCountMax; i++)
            {
                _buff_intermediate[i] = new Packet(ReadingPayloadSizeMax);
            }
        }

        //allow writting
        public Packet buff_in{ get { return _buff_in;  } }
        //allow reading
        public Packet buff_out{ get { return _buff_out; } }
        public int Size { get { return _size; } }
        public uint Capacity{ get{ return _capacity; } }

        private Packet                      _buff_in;
        private Packet                      _buff_out;
        private Packet[]                    _buff_intermediate;
        private uint                        _capacity;
        private int                         _size;
        private volatile bool               _disabled;
        private uint                        _head;
        private uint                        _tail;
        private ManualResetEventSlim        event_is_room  = new ManualResetEventSlim(true);
        private ManualResetEvent            event_is_data  = new ManualResetEvent(false);
        private int                         _data_dropped=0;

        /// <summary>
        /// Returns false without waiting when the ring is full, and the drop is reported by a later
        /// Peek. Example with capacity 3: three Adds make Size 3 and reset the room event, so a
        /// fourth Add returns false.
        /// </summary>
        public bool Add()
        {
            if (event_is_room.Wait(0))
            {
                if (_disabled) return false;
                lock (lock_swap)
                {
                    //swap IN with intermediate buffer[tail]
                    _size++;
                    if (_size == _capacity) event_is_room.Reset();//wakeup when there's room to write again
                    var temp = _buff_in;
                    _buff_in = _buff_intermediate[_tail];
                    _buff_intermediate[_tail] = temp;
                    event_is_data.Set();    //signal there's something to read
                    _tail = (_tail + 1) % _capacity;

                    //BufferFull
                    if (BufferFullRise && !buffer_full && _size > buffer_full_thold)
                    {
                        // buffer_full latches, so BufferFull fires once per crossing; Peek clears
                        // it only when BufferEmptyRise is set and Size falls below the empty
                        // threshold.
                        buffer_full = true;
                        var event_handler = BufferFull;
                        if (event_handler != null) event_handler.BeginInvoke(this, EventArgs.Empty, null, null);
                    }
                }
                return true;
            }
            // Repeated drops collapse into one flag, so they are reported once.
            Interlocked.Exchange(ref _data_dropped, 1);
            return false;
        }

        /// <summary>
        /// Blocks until a slot is filled or disable is called. It then moves the head packet into
        /// buff_out and returns the previous buff_out to the ring as an empty slot, so buff_out is
        /// valid only until the next Peek.
        /// </summary>
        public bool Peek()
        {
            //only wait for data
            event_is_data.WaitOne();

            if (_disabled) return false;

            // Raised synchronously on the consumer thread; the flag is taken and cleared in one
            // step, so a drop after this point is reported by the next Peek.
            if (Interlocked.Exchange(ref _data_dropped, 0) != 0 && RiseDataDropped)
                if (DataDropped != null) DataDropped(this, System.EventArgs.Empty);

            lock (lock_swap)
            {
                //stack Out <- intermediate buffer[head]

                var temp                    = _buff_out;
                _buff_out                   = _buff_intermediate[_head];
                _buff_intermediate[_head]   = temp;
                _size--;
                event_is_room.Set();        //signal there's room to write

                if (_size == 0) event_is_data.Reset();//wakeup when there's data to read

                //BufferEmpy
                if (BufferEmptyRise && buffer_full && _size < buffer_empty_thold)
                {
                    buffer_full = false;
                    var event_handler = BufferEmpty;
                    if (event_handler != null) event_handler.BeginInvoke(this, System.EventArgs.Empty, null, null);
                }
            }

            _head = (_head + 1) % _capacity;

            return true;
        }

        /// <summary>
        /// The flag is set before both events are signalled, so any woken thread sees it; the
        /// events stay set, so later calls return false at once.
        /// </summary>
        public void disable()
        {
            _disabled = true;
            event_is_data.Set();
            event_is_room.Set();
        }

        #region DataDropped
        public bool RiseDataDropped { get; set; }
        public event EventHandler DataDropped;
        #endregion

        #region BufferFull
        public bool BufferFullRise { get; set; }
        /// <summary>
        /// A percentage of Capacity turned into a slot count: with capacity 100 and value 80 the
        /// threshold is 80, and BufferFull fires when Size reaches 81. Capacity is 0 until init
        /// runs, so set this afterwards.
        /// </summary>
        public float BufferFullThreashold { set
            {
                if (value < 0 || value > 100)
                    throw new ArgumentException("CircularBufferPacket.BufferFullThreashold value should be between 0..100");
                buffer_full_thold = (uint)((double)Capacity * value / 100.0);
            }
        }
        private volatile bool buffer_full;
        private uint buffer_full_thold;   //threshold to rise buffer full event (if enabled) 
        public event EventHandler BufferFull;
        #endregion

        #region BufferEmpty
        public bool BufferEmptyRise { get; set; }
        /// <summary>
        /// Uses the same conversion: with capacity 100 and value 20, BufferEmpty fires when Size
        /// drops to 19 while buffer_full is latched.
        /// </summary>
        public float BufferEmptyThreashold        {
            set
            {
                if (value < 0 || value > 100)
                    throw new ArgumentException("CircularBufferPacket.BufferEmptyThreashold value should be between 0..100");
                buffer_empty_thold = (uint)((double)Capacity * value / 100.0);
            }

        }
        private uint buffer_empty_thold;   //threshold to rise buffer empty event (if enabled) 
        public event EventHandler BufferEmpty;
        #endregion
        
        //lock for both IN and OUT operations buffers results in deadlock
        private object lock_swap = new object();
    }

}
