/*
 * Wraps one page of API results together with a delegate that fetches the following page.
 * NextPageOrDefaultAsync only invokes that delegate. LoadAllToArrayAsync keeps asking each page
 * for its successor until the delegate returns null, collecting every item in order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class PagedResult<T> where T : class
	{

		private readonly NextPageOrDefaultDelegate<T> nextPageOrDefaultAsync;

		public PagedResult (int resultsInPage, int resultsTotal, T [] content, NextPageOrDefaultDelegate<T> nextPageOrDefaultAsync)
		{
			ResultsInPage = resultsInPage;
			ResultsTotal = resultsTotal;
			Content = content ?? throw new ArgumentNullException (nameof (content));
			this.nextPageOrDefaultAsync = nextPageOrDefaultAsync ?? throw new ArgumentNullException (nameof (nextPageOrDefaultAsync));
		}

		public int ResultsInPage { get; }

		public int ResultsTotal { get; }

		public T [] Content { get; }

		public Task<PagedResult<T>> NextPageOrDefaultAsync (CancellationToken cancellationToken = default (CancellationToken)) => nextPageOrDefaultAsync (cancellationToken);

		public async Task<T []> LoadAllToArrayAsync (CancellationToken cancellationToken = default (CancellationToken))
		{
			var results = new List<T> (Content);

			PagedResult<T> page = this;
			// Each fetched page supplies the next call: with pages of 3, 3 and 2 items, three
			// fetches run (the last returning null) and 8 items are returned.
			while ((page = await page.NextPageOrDefaultAsync (cancellationToken)) != null)
			{
				results.AddRange (page.Content);
			}

			return results.ToArray ();
		}
	}
}
