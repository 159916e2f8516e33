using System.Collections.Generic;
using UnityEngine;

namespace misc
{
	/// <summary>
	/// Plays music and sound effects by key from the SoundData asset. Volumes are 0..1 and kept in
	/// PlayerPrefs. UX sounds (buttons, notices, results) play on their own source, apart from the
	/// world's effects.
	/// </summary>
	public class SoundHelper : MonoSingleton<SoundHelper>
	{
		protected const string SOUND_DATA_PATH = "/sounds/SoundData.asset";
		protected const string MUSIC_VOLUME_KEY = "musicVolume";
		protected const string FX_VOLUME_KEY = "fxVolume";

		protected SoundData _sound_data;
		protected AudioSource _music;
		protected AudioSource _fx;
		protected AudioSource _ux;

		protected float _music_volume = 1.0f;
		protected float _fx_volume = 1.0f;
		protected string _music_key = string.Empty;
		protected float _fade_time = 0.0f;
		protected float _fade_elapsed = 0.0f;

		public float musicVolume
		{
			get { return _music_volume; }
			set
			{
				_music_volume = Mathf.Clamp01(value);
				PlayerPrefs.SetFloat(MUSIC_VOLUME_KEY, _music_volume);
				AdjustMusicVolume();
			}
		}

		public float fxVolume
		{
			get { return _fx_volume; }
			set
			{
				_fx_volume = Mathf.Clamp01(value);
				PlayerPrefs.SetFloat(FX_VOLUME_KEY, _fx_volume);
			}
		}

		protected override void Init()
		{
			base.Init();

			_sound_data = AssetManager.Load<SoundData>(SOUND_DATA_PATH);
			_music = gameObject.AddComponent<AudioSource>();
			_music.loop = true;
			_fx = gameObject.AddComponent<AudioSource>();
			_ux = gameObject.AddComponent<AudioSource>();

			Reset();
		}

		/// <summary>
		/// Stops the music and reads the saved volumes again.
		/// </summary>
		public void Reset()
		{
			StopMusic();

			_music_volume = PlayerPrefs.GetFloat(MUSIC_VOLUME_KEY, 1.0f);
			_fx_volume = PlayerPrefs.GetFloat(FX_VOLUME_KEY, 1.0f);
		}

		/// <summary>
		/// Loops the music of key, fading in over fade_time seconds. The music already playing is
		/// left as it is.
		/// </summary>
		public void PlayMusic(string key, float fade_time)
		{
			if (_music_key == key)
				return;

			_music_key = key;
			_fade_time = fade_time;
			_fade_elapsed = 0.0f;

			_music.Stop();
			_music.clip = GetClip(key);
			AdjustMusicVolume();
			_music.Play();
		}

		public void StopMusic()
		{
			_music_key = string.Empty;
			_music.Stop();
		}

		public void PlayOneShot(string key, bool ux = false)
		{
			AudioClip clip = GetClip(key);
			if (clip == null)
				return;

			(ux ? _ux : _fx).PlayOneShot(clip, _fx_volume);
		}

		protected void Update()
		{
			if (_fade_elapsed >= _fade_time)
				return;

			_fade_elapsed += Time.deltaTime;
			AdjustMusicVolume();
		}

		protected void AdjustMusicVolume()
		{
			float rate = (_fade_time > 0.0f) ? Mathf.Clamp01(_fade_elapsed / _fade_time) : 1.0f;
			_music.volume = _music_volume * rate;
		}

		/// <summary>
		/// One of the recordings under key, or null when the key has none.
		/// </summary>
		protected AudioClip GetClip(string key)
		{
			if (_sound_data == null)
				return null;

			List<SoundData.Data> clips = _sound_data.getClip(key);
			if (clips == null || clips.Count <= 0)
				return null;

			return clips[Random.Range(0, clips.Count)].clip;
		}
	}
}
