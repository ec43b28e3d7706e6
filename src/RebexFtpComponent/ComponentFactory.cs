/*
 * Hands out one shared factory, created lazily on first use, that builds FTP, FTPS or SFTP
 * components, each a new instance made from the given connection settings.
 */
using FtpTransferCore.FtpComponentContract;
using System;

namespace RebexFtpComponent
{
	public sealed class ComponentFactory : IComponentFactory
	{
		// Singleton
		private static readonly Lazy<ComponentFactory> _ftpClientFactory = new Lazy<ComponentFactory>(() => new ComponentFactory());

		public static ComponentFactory Instance => _ftpClientFactory.Value;

		// Creation methods
		public IFtpComponent CreateFtpComponent(IFtpConnectionSettings settings)
		{
			return new FtpComponent(settings);
		}

		public IFtpsComponent CreateFtpsComponent(IFtpConnectionSettings settings)
		{
			return new FtpsComponent(settings);
		}

		public ISftpComponent CreateSftpComponent(IFtpConnectionSettings settings)
		{
			return new SftpComponent(settings);
		}
	}
}
