using System;
using System.Collections.Concurrent;

namespace ALBELOR.Sys
{
	public class Cache<TKey, TValue>
	{
		private readonly ConcurrentDictionary<TKey, Lazy<TValue>> Values = new ConcurrentDictionary<TKey, Lazy<TValue>>();

		private readonly Func<TKey, TValue> Create;

		public Cache(Func<TKey, TValue> create)
		{
			Create = create;
		}

		// Lazy makes each value once, also for requests at once.
		public TValue this[TKey key]
		{
			get
			{
				return Values.GetOrAdd(key, k => new Lazy<TValue>(() => Create(k))).Value;
			}
		}
	}
}
