using System;

namespace ElteLix.SecurePullPrint.Service
{
	/**  Representation of OAuth2 'Token' from the remote SPP service */
	public class Token
	{
		public Token(
			string access_token,
			string token_type,
			long expires_in,
			string refresh_token,
			DateTime? expire_datetime = null)
		{
			this.AccessToken = access_token;
			this.TokenType = token_type;
			this.ExpiresIn = expires_in;
			this.RefreshToken = refresh_token;

			// A supplied expiry must be UTC, because it is compared against DateTime.UtcNow.
			if (expire_datetime != null)
			{
				if (expire_datetime.Value.Kind != DateTimeKind.Utc)
				{
					throw new ArgumentException("'expire_datetime' must be in UTC.");
				}
			}

			this.ExpireDateTime = expire_datetime ?? DateTime.UtcNow.AddSeconds(expires_in);
		}

		/** The access token */
		public string AccessToken { get; private set; }

		/** OAuth scope */
		public string Scope { get; internal set; }

		/** Type of the token */
		public string TokenType { get; private set; }

		/** Number of seconds from now until the token expires */
		public long ExpiresIn { get; private set; }

		/** The refresh token */
		public string RefreshToken { get; internal set; }

		/** OpenID Connect ID Token */
		public string IdToken { get; private set; }

		/** Expire time for the access token */
		public DateTime ExpireDateTime { get; private set; }

		/** Return true if we think this token should be refreshed */
		public bool ShouldRefresh()
		{
			// The remaining lifetime is taken as a percentage of ExpiresIn, with the divisor kept
			// at least 1. For example, 300 s left of 3600 gives about 8.3, so the token refreshes;
			// once the expiry has passed, the value goes negative.
			var ws = (ExpireDateTime - DateTime.UtcNow).TotalSeconds * 100 / Math.Max(ExpiresIn, 1);
			return ws < 10;
		}
	}
}
