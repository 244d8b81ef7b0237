namespace Wts.Crypt
{
	public class Crypt
	{
		public const int CR_ENCRYPT = 0;
		/// <summary>Dekryptera data</summary>
		public const int CR_DECRYPT = 1;

		private long lKey;
		private long iSalt;

		public Crypt(char [] key)
		{
			byte [] bKey = new byte [key.Length];
			int nX;

			for (nX = 0; nX < key.Length; nX++)
				bKey[nX] = (byte) key[nX];

			DoCrypt(null, key.Length, 0);		// Init

			DoCrypt(bKey, key.Length, 0);
		}

		private long mod26(long val)
		{
			for(; val >= 26*100; val -= 26*100) ;
			for(; val >= 26*10; val -= 26*10) ;
			for(; val >= 26; val -= 26) ;
			for(; val < 0; val += 26) ;
			return val;
		}

		private long mod95(long val)
		{
			for(; val >= 95*100; val -= 95*100) ;
			for(; val >= 95*10; val -= 95*10) ;
			for(; val >= 95; val -= 95) ;
			for(; val < 0; val += 95) ;
			return val;
		}

		/// <summary>
		/// Kryptera eller avkryptera data
		/// </summary>
		/// <param name="bptr">Bufferten med text som ska krypteras / dekrypteras. Kan vara null.</param>
		/// <param name="len">Hur många bytes som ska behandlas.</param>
		/// <param name="decrypt">0=Kryptera, 1=Dekryptera</param>
		public void DoCrypt(byte [] bptr, long len, long decrypt)
		{
			long a,
				k;

			if (bptr == null)
			{
				lKey = len;
				iSalt = len;
				return;
			}

			long n = 0;
			while(len-- > 0)
			{

				a = (long) bptr[n];

				if ((32 <= a) && (a <= 126))
				{
					// Valid char.
					lKey &= 0x1fffffff;
					if ((lKey & 0x10000000) == 0x10000000)
						lKey ^= 0x40a001;
					a = (this.mod95((lKey % 95) - (a - 32)) + 32); // Crypt it

					if (++iSalt >= (0x5179))
						iSalt = 0;

					lKey += lKey + a + bptr[n] + iSalt;

					if (decrypt == 1)
						lKey += (a);
					else
						lKey += bptr[n];
				}

				bptr[n] = (byte) a;
				n++;
			}
			return;
		}
	}
}
