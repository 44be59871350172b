/*
 * Buffers items that arrive out of order and raises Dequeued for them in consecutive index order,
 * beginning at the start index. Add stores each item under the index the supplied function gives
 * it, then releases any run that is now contiguous with the expected index; ForceDequeue skips
 * gaps and Reset empties the buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evvovik.DataProcessing.Tools.Logging;
namespace Evvovik.DataProcessing.Tools.Reorderer
{
  public class Reorderer<T>
  {
    /// <summary>
    /// Static, so one lock is shared by every instance with the same T, and Dequeued handlers run
    /// while it is held.
    /// </summary>
    private static readonly object Lock = new object();

    public delegate void DequeueDelegate(T t);

    private Func<T, int> _funcGetIndex;
    private int _lastIndex;
    private ILogger _logger;
    private SortedDictionary<int, T> _queue;
    private int _startIndex;


    public Reorderer(Func<T, int> funcGetIndex, int startIndex = 0)
    {
      _funcGetIndex = funcGetIndex;
      _startIndex = startIndex;
      _lastIndex = _startIndex;
      _queue = new SortedDictionary<int, T>();
      _logger = new Logger("Reorderer");
    }

    public event DequeueDelegate Dequeued;

    public void Add(T value)
    {
      int index = GetIndex(value);

      lock(Lock)
      {
        // Indexes already emitted are dropped; a duplicate of a still-buffered index makes
        // SortedDictionary.Add throw.
        if(index < _lastIndex)
        {
          _logger.Warn(string.Format("Value {0} must be >= last index = {1}, dropping object", index, _lastIndex));
        }
        else
        {
          _queue.Add(index, value);
        }

        // Example: with start 0, Add(1) only buffers; Add(0) then emits 0 and 1, leaving
        // _lastIndex at 2.
        if(index == _lastIndex) Dequeue();
      }
    }

    public int Count()
    {
      return _queue.Count();
    }

    public void ForceDequeue()
    {
      var blockRead = false;
      lock(Lock)
      {
        if(_queue.Any())
        {
          blockRead = true;
        }

        // Each pass jumps _lastIndex to the smallest buffered key, so gaps are skipped until the
        // buffer is empty.
        while(_queue.Any() & blockRead)
        {
          KeyValuePair<int, T> item = _queue.First();
          _lastIndex = item.Key;
          Dequeue();
        }
      }
    }

    public void Reset()
    {
      lock(Lock)
      {
        _queue.Clear();
        _lastIndex = _startIndex;
      }
    }

    private void Dequeue()
    {
      var weConsumedTheFirstOne = true;
      lock(Lock)
      {
        // Stops at the first gap, leaving _lastIndex on the missing index.
        while(weConsumedTheFirstOne && _queue.Any())
        {
          KeyValuePair<int, T> item = _queue.First();
          if(item.Key == _lastIndex)
          {
            _queue.Remove(item.Key);
            if(Dequeued != null) Dequeued(item.Value);
            _lastIndex++;
          }
          else
          {
            weConsumedTheFirstOne = false;
          }
        }
      }
    }

    private int GetIndex(T value)
    {
      return _funcGetIndex.Invoke(value);
    }
  }
}
