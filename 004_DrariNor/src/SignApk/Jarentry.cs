/*
 * A ZIP entry that carries an Attributes value, which only the copy constructor fills in.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;

namespace SignApk
{
	class JarEntry : ZipEntry
	{
		Attributes attr;

		public JarEntry(String name) : base(name)
		{

		}

		public JarEntry(ZipEntry ze) : base(ze)
		{

		}

		public JarEntry(JarEntry je) : this((ZipEntry)je)
		{
			attr = je.attr;
		}

		public virtual Attributes Attributes
		{
			get { return attr; }
		}
	}
}
