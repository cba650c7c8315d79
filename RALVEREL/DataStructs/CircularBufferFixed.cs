using System;
using System.ComponentModel.Design;

namespace RALVEREL.DataStructs
{
	/// <summary>
	/// Fixed-capacity ring of at least one slot; size stops growing at capacity.
	/// </summary>
	public class CircularBufferFixed<T>
	{
		private T[] data;
		private UInt32 head;
		private UInt32 tail;
		private UInt32 size; // internal stored data in the buffer, up to its size

		public CircularBufferFixed (UInt32 capacity)
		{
			if (capacity < 1)
				throw new ArgumentException("[CircularBufferFixed] Capacity shoud be at least 1.");
			data = new T[capacity];
			head = 0;
			tail = 0;
			size = 0;
		}

		public void Add(T value)
		{
			if(size == data.Length)
				head = (head+1) % (uint)data.Length;
			data[tail] = value;
			tail = (tail + 1) % (uint)data.Length;

			//Increment of operation on a variable is NOT atomic while assigment is atomic. So if only writer thread increases size it should be done now 
			if(size < data.Length)
				size++;
		}
	}
}
