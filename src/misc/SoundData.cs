/*
 * Groups audio clip entries by string key. OnEnable builds a lookup table from the serialized
 * entries, getClip returns every entry with a key, and each entry's clip picks one of its clips at
 * random.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace misc {
	[Serializable]
	public class SoundData : ScriptableObject {
		[Serializable]
		public class Data {
			public string key { get{ return _key; } }
			public AudioClip clip { 
				get { 
					if(_clips == null || _clips.Length <= 0) return null;

					// The integer overload of Range excludes its upper bound, so the index always
					// stays inside the array.
					return _clips[UnityEngine.Random.Range(0,_clips.Length)];
				} 
			}

			[SerializeField]
			protected string _key;

			[SerializeField]
			protected AudioClip[] _clips;
		}

		[SerializeField]
		protected Data[] _clips;
		protected Dictionary<string, List<Data>> _table;

		protected void OnEnable () {
			if(_clips == null) return;

			_table = new Dictionary<string, List<Data>>();
			for(int i=0; i< _clips.Length; i++) {
				// Entries with duplicate keys share one list.
				if(!_table.ContainsKey(_clips[i].key)) _table[_clips[i].key] = new List<Data>();

				_table[_clips[i].key].Add(_clips[i]);
			}
		}
		protected void OnDisable() {
			_table = null;
		}

		public List<Data> getClip(string key) {
			if(!_table.ContainsKey(key)) return null;

			return _table[key];
		}
	}
}
