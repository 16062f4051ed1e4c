/*
 * Holds a list of notification tasks and reads or writes the whole package as XML through
 * XmlSerializer. FromFile builds a new package from a file, and SaveToFile writes the current
 * instance. Both methods report failures as FileLoadException, with the underlying error attached
 * as the inner exception.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections;

namespace SecuBat.Notification
{
	/// <summary>
	/// Package of notification tasks that can be stored as XML.
	/// </summary>
	[Serializable]
	[XmlInclude(typeof(NotificationItem))]
	public class NotificationPackage
	{
		/// <summary>
		/// The serializer reaches this list through the public Tasks property. The XmlInclude on
		/// the class lets it recognise NotificationItem entries stored in the untyped ArrayList.
		/// </summary>
		private ArrayList _tasks;
		public ArrayList Tasks
		{
			get { return _tasks; }
			set { _tasks = value; }
		}

		public NotificationPackage()
		{
			_tasks = new ArrayList();
		}

		/// <summary>
		/// Keeps the given list itself rather than a copy, so later changes to that list show up in
		/// Tasks; passing null leaves Tasks null.
		/// </summary>
		public NotificationPackage(ArrayList list)
		{
			_tasks = list;
		}

		public static NotificationPackage FromFile(string fileName)
		{
			NotificationPackage result = null;
			StreamReader sr = null;
			try
			{
				sr = new StreamReader(fileName);
				try
				{
					XmlSerializer serializer = new XmlSerializer(typeof(NotificationPackage));
					result = (NotificationPackage)serializer.Deserialize(sr);
				}
				catch (Exception e)
				{
					throw new FileLoadException("Error while deserializing XML package from file '"+fileName+"'!", e);
				}
			}
			catch (FileLoadException e)
			{
				// The FileLoadException thrown for a deserialization error is rethrown here, so
				// the general catch below does not rewrap it as an open error.
				throw e;
			}
			catch (Exception e)
			{
				throw new FileLoadException("Could not open file '"+fileName+"' for reading!", e);
			}
			finally
			{
				if (sr != null) sr.Close();
			}
			return result;
		}
		public void SaveToFile(string fileName)
		{
			TextWriter tw = null;
			try
			{
				tw = new StreamWriter(fileName, false);
				try
				{
					XmlSerializer serializer = new XmlSerializer(this.GetType());
					serializer.Serialize(tw, this);
				}
				catch (Exception e)
				{
					// The writer is closed before the delete because the open stream holds the
					// file; a partly written file is then removed before the error is raised.
					tw.Close();
					File.Delete(fileName);
					throw new FileLoadException("Error while serializing XML package to file '"+fileName+"'!", e);
				}
			}
			catch (FileLoadException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw new FileLoadException("Could not open file '"+fileName+"' for writing!", e);
			}
			finally
			{
				if (tw != null) tw.Close();
			}
		}
	}
}
