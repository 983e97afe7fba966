/*
 * The name-to-value map of one manifest section; SignPackage writes one such section per entry.
 */
using System;
using System.Collections.Generic;

namespace SignApk
{
	public class Attributes : Dictionary<String, String>
	{
	}
}
