using System;

namespace SecuBat.Notification
{
	/// <summary>
	/// Stores a notification item
	/// </summary>
	[Serializable]
	public class NotificationItem
	{
		int _attackId;
		string _url;
		DateTime _attackTime;

		/// <summary>
		/// Der URL
		/// </summary>
		public string Url
		{
			get
			{
				return _url;
			}

			set
			{
				_url = value; 
			}
		}
		/// <summary>
		/// Der Zeitpunkt des Angriffs
		/// </summary>
		public DateTime AttackTime
		{
			get
			{
				return _attackTime;
			}

			set
			{
				_attackTime = value;
			}
		}
		/// <summary>
		/// Die Angriffs-Id der Seite
		/// </summary>
		public int AttackId
		{
			get
			{
				return _attackId;
			}

			set
			{
				_attackId = value; 
			}
		}

		/// <summary>
		/// Defaults mark an empty item: attack id -1, an empty URL and DateTime.MinValue for "no
		/// attack time".
		/// </summary>
		public NotificationItem()
		{
			_attackId=-1;
			_url="";
			_attackTime = DateTime.MinValue;
		}
		public NotificationItem(int attackId, string url, DateTime attackTime)
		{
			_attackId=attackId;
			_url=url;
			_attackTime = attackTime;
		}
	}
}
