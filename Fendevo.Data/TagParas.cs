/*
 * Parses one 'name,type,default' entry into a typed setting whose ParValue starts equal to its
 * default. APPServerContext later overwrites ParValue with database values. After ToUpperEx, C
 * means String, N means Number, L means Logic, and any other text means String. Example:
 * 'MaxQty,N,10' gives name MaxQty, type Number and a default of '10' converted by ToDecimal.
 */
namespace Fendevo.Data
{
    public class TagParas
    {
		private object _ParDefaultValue;
		private string _ParName;
		private object _ParValue;

		private TagParType _ParType = TagParType.String;
		public TagParas()
		{
		}

		public TagParas(string KeyList)
		{
			_ParDefaultValue = null;
			string[] parts = KeyList.Split(',');

			// Parts after the third are ignored. An entry with only a name keeps type String but
			// leaves both values null, because they are first set by the type part.
			for (int i = 0; i <= parts.GetLength(0) - 1; i++)
			{
				switch (i)
				{
					case 0:
						_ParName = parts[i].ToString();
						break;
					case 1:
						switch (parts[i].ToUpperEx())
						{
							case "C":
								_ParType = TagParType.String;
								break;
							case "N":
								_ParType = TagParType.Number;
								break;
							case "L":
								_ParType = TagParType.Logic;
								break;
							default:
								_ParType = TagParType.String;
								break;
						}

						switch (_ParType)
						{
							case TagParType.Logic:
								_ParDefaultValue = false;
								_ParValue = false;
								break;
							case TagParType.String:
								_ParDefaultValue = "";
								_ParValue = "";
								break;
							case TagParType.Number:
								// Number defaults start as int 0 and are replaced by the ToDecimal
								// result only when a third part is given.
								_ParDefaultValue = 0;
								_ParValue = 0;
								break;
						}
						break;
					case 2:
						switch (_ParType)
						{
							// A Logic default other than Y, N, TRUE or FALSE keeps false.
							case TagParType.Logic:
								if (parts[i].ToUpperEx() == "Y" || parts[i].ToUpperEx() == "TRUE")
								{
									_ParDefaultValue = true;
									_ParValue = true;
								}
								else if (parts[i].ToUpperEx() == "N" || parts[i].ToUpperEx() == "FALSE")
								{
									_ParDefaultValue = false;
									_ParValue = false;
								}

								break;
							case TagParType.String:
								_ParDefaultValue = parts[i];
								_ParValue = parts[i];
								break;
							case TagParType.Number:
								_ParDefaultValue = parts[i].ToDecimal();
								_ParValue = parts[i].ToDecimal();
								break;
						}

						break;
				}
			}
		}

		public object ParValue
		{
			get { return _ParValue; }
			set { _ParValue = value; }
		}

		public object DefaultValue
		{
			get { return _ParDefaultValue; }
			set { _ParDefaultValue = value; }
		}
		public string Name
		{
			get { return _ParName; }
			set { _ParName = value; }
		}

		public TagParType PType
		{
			get { return _ParType; }
			set { _ParType = value; }
		}
	}
}
