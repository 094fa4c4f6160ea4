namespace ProductionApp
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Runtime.CompilerServices;
	using PropertyChanged;
	using LiteDB;

	/// <summary>
	/// Базовый класс объектов. 
	/// </summary>
	/// <remarks>
	/// Назначение базового класса обеспечить общий функционал для всех объектов.
	/// </remarks>
	[AddINotifyPropertyChangedInterface]
	public class BaseItem : INotifyPropertyChanged
	{
		/// <summary>
		/// Конструктор.
		/// </summary>
		public BaseItem()
		{
			Saved = false;
			// По умолчанию для каждого объекта генерируем Guid. 
			Guid = Guid.NewGuid();

			// One local-time read, so a new object starts with equal creation and update dates.
			UpdateDate = CreateDate = DateTime.Now;

			Version = 1;
		}

		public long? ID { get; set; }

		/// <summary>
		/// Guid, not ID, is the LiteDB document key; the constructor sets it, so each new object
		/// has a key before its first save.
		/// </summary>
		[BsonId]
		public Guid Guid { get; set; }

		/// <summary>
		/// Последний раз объект был сохранён в базе данных. 
		/// </summary>
		public bool Saved { get; set; }

		/// <summary>
		/// Версия объекта. 
		/// </summary>
		public long Version { get; set; }

		/// <summary>
		/// Дата создания. 
		/// </summary>
		public DateTime CreateDate { get; set; }

		/// <summary>
		/// Дата обновления. 
		/// </summary>
		public DateTime UpdateDate { get; set; }

		/// <summary>
		/// Создатель объекта. 
		/// </summary>
		public long CreatorID { get; set; }

		/// <summary>
		/// Автор последних внесённых изменений. 
		/// </summary>
		public long LastEditorID { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
			{
				return false;
			}

			field = value;
			RaisePropertyChanged(propertyName);
			return true;
		}
	}
}
