using System;

using Logger;
using Communication.Tcp;

namespace Communication
{
	/// <summary>
	/// Класс взаиможействия с внешним миром
	/// </summary>
	public class CommandPacketRouter
	{
		/// <summary>
		/// Null until SetNotificationHandler is called; while null, incoming notifications are
		/// still converted to CommandPacket and then dropped.
		/// </summary>
		private IServerNotificationHandler __NotificationHandler;

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="host">IP адрес сервера.</param>
		public CommandPacketRouter(string host)
		{
			if (String.IsNullOrEmpty(host))
			{
				throw new ArgumentException(null, "host");
			}

			try
			{
				// The manager is reached through static members, so every router works through the
				// same Instance; constructing a second router calls Initialize again with its own
				// host.
				TcpPacketManager.Initialize(host, 0, 0, 0);
				// Subscribed here so notifications are routed before ConnectToServer runs;
				// ConnectToServer removes and re-adds this handler to keep exactly one
				// subscription.
				TcpPacketManager.Instance.NotificationReceived += RouteNotification;
			}
			catch (TcpCommunicationException ex)
			{
				// Callers only ever see CommunicationException from this constructor; only the
				// message is carried over, not the original exception.
				throw new CommunicationException(message: ex.Message);
			}
		}

		/// <summary>
		/// Установлено ли соединение.
		/// </summary>
		public bool IsConnected
		{
			get { return TcpPacketManager.Instance.IsConnected; }
		}

		/// <summary>
		/// Текущий адрес сервера.
		/// </summary>
		public string CurrentIP
		{
			get { return TcpPacketManager.Instance.CurrentIP; }
			internal set
			{
				if (String.IsNullOrEmpty(value))
				{
					throw new ArgumentException(null, "value");
				}

				// если текущее подключение не завершено - завершаем
				if (IsConnected)
				{
					// Stop also removes RouteNotification, and only ConnectToServer adds it back.
					// After an address change nothing is routed until ConnectToServer is called.
					Stop();
				}

				// The setter does not connect; ConnectToServer must follow for the new address to
				// be used.
				TcpPacketManager.Initialize(value, 0, 0, 0);
			}
		}

		/// <summary>
		/// Функция обработки нотификаций от сервера
		/// </summary>
		private void RouteNotification(object sender, CommandReceivedEventArgs e)
		{
			var adapter = new CommandPacketAdapter();
			var packet = adapter.TransformToCommandPacket(e.DataPacket);

			if (__NotificationHandler != null)
			{
				// The handler's return value is sent back to the server as a notification.
				var returnPacket = __NotificationHandler.Route(packet);

				// нет ответа - выход
				if (returnPacket != null)
				{
					Notify(returnPacket);
				}
			}
		}

		/// <summary>
		/// Подключиться к информационному порту.
		/// </summary>
		private void ConnectToInformationPort()
		{
			try
			{
				TcpPacketManager.Instance.ConnectToInformationPort();
			}
			catch (TcpCommunicationException ex)
			{
				throw new CommunicationException(message: ex.Message);
			}
		}

		/// <summary>
		/// Назначить обработчик нотификаций.
		/// </summary>
		/// <param name="notificationHandler">Обработчик нотификаций.</param>
		public void SetNotificationHandler(IServerNotificationHandler notificationHandler)
		{
			if (notificationHandler == null)
			{
				throw new ArgumentNullException("notificationHandler");
			}

			__NotificationHandler = notificationHandler;
		}

		/// <summary>
		/// Выполнить команду.
		/// </summary>
		/// <param name="command">Команда.</param>
		/// <returns>Ответ на команду.</returns>
		public CommandPacket Send(CommandPacket command)
		{
			var adapter = new CommandPacketAdapter();
			var packet = adapter.TransformToDataPacket(command);
			DataPacket returnedPacket = null;

			// Transport failures are logged (command name, then message) and rethrown unchanged.
			// They are not wrapped in CommunicationException, unlike the connect paths.
			try
			{
				returnedPacket = TcpPacketManager.Instance.Send(packet);
			}
			catch (Exception e)
			{
				Log.WriteLine(subSystem: "CommandPacketRouter",
					severity: LogSeverity.Error,
					format: command.CommandName);
				Log.WriteLine(subSystem: "CommandPacketRouter",
					severity: LogSeverity.Error,
					format: e.Message);

				throw;
			}

			var returnedCommandPacket = adapter.TransformToCommandPacket(returnedPacket);

			// A server-side error arrives as an ordinary answer with IsException set. A string
			// first parameter becomes the message: parameters {"timeout"} give the prefix followed
			// by "timeout"; empty parameters give the prefix alone.
			if (returnedCommandPacket.IsException)
			{
				var message = "[DSEthernet] ";
				if (returnedCommandPacket.Parameters.Length > 0 &&
					returnedCommandPacket.Parameters[0] is string)
				{
					message += (string)returnedCommandPacket.Parameters[0];
				}

				throw new CommunicationException(message);
			}

			return returnedCommandPacket;
		}

		/// <summary>
		/// Выполнить команду для контроллера GPIO
		/// </summary>
		/// <param name="command">Команда.</param>
		/// <returns>Ответ на команду.</returns>
		public CommandPacket SendToGPIO(CommandPacket command)
		{
			var adapter = new CommandPacketAdapter();
			var packet = adapter.TransformToDataPacket(command);
			DataPacket returnedPacket = null;

			try
			{
				// Same flow as Send, but the packet goes out through the GPIO path of the manager.
				returnedPacket = TcpPacketManager.Instance.SendToGPIO(packet);
			}
			catch (Exception e)
			{
				Log.WriteLine(subSystem: "CommandPacketRouter",
					severity: LogSeverity.Error,
					format: command.CommandName);
				Log.WriteLine(subSystem: "CommandPacketRouter",
					severity: LogSeverity.Error,
					format: e.Message);

				throw;
			}

			var returnedCommandPacket = adapter.TransformToCommandPacket(returnedPacket);

			if (returnedCommandPacket.IsException)
			{
				var message = "[DSEthernet] ";
				if (returnedCommandPacket.Parameters.Length > 0 &&
					returnedCommandPacket.Parameters[0] is string)
				{
					message += (string)returnedCommandPacket.Parameters[0];
				}

				throw new CommunicationException(message);
			}

			return returnedCommandPacket;
		}

		/// <summary>
		/// Выполнить быструю прямую команду.
		/// </summary>
		/// <param name="byteData">Входные данные.</param>
		/// <returns>Выходные данные.</returns>
		public byte[] SendQuickCommand(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			// Raw bytes in and out: no CommandPacket conversion and no IsException check on the
			// answer.
			return TcpPacketManager.Instance.SendQuickCommand(byteData);
		}

		/// <summary>
		/// Выполнить быструю прямую команду для контроллера GPIO
		/// </summary>
		/// <param name="byteData">Входные данные.</param>
		/// <returns>Выходные данные.</returns>
		public byte[] SendQuickCommandToGPIO(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			return TcpPacketManager.Instance.SendQuickCommandToGPIO(byteData);
		}

		/// <summary>
		/// Выполнить быструю прямую команду (без ответа).
		/// </summary>
		/// <param name="byteData">Входные данные.</param>
		public void SendQuickCommandWithoutAnswer(byte[] byteData)
		{
			if (byteData == null)
			{
				throw new ArgumentNullException("byteData");
			}

			TcpPacketManager.Instance.SendQuickCommandWithoutAnswer(byteData);
		}

		/// <summary>
		/// Отправить нотификацию.
		/// </summary>
		/// <param name="command">Команда, описывающая нотификацию.</param>
		public void Notify(CommandPacket command)
		{
			var adapter = new CommandPacketAdapter();
			var packet = adapter.TransformToDataPacket(command);
			// Fire-and-forget; no answer is read or checked.
			TcpPacketManager.Instance.Notify(packet);
		}

		public byte Ping(byte b)
		{
			return TcpPacketManager.Ping(b);
		}

		/// <summary>
		/// Завершить выполнение.
		/// </summary>
		public void Stop()
		{
			// After Stop, notifications are no longer routed until ConnectToServer subscribes
			// again.
			TcpPacketManager.Instance.NotificationReceived -= RouteNotification;
			TcpPacketManager.Instance.StopListening();
		}

		/// <summary>
		/// Подключиться к серверу. Работа в синхронном режиме.
		/// </summary>
		/// <exception cref="CommunicationException"></exception>
		public void ConnectToServer()
		{
			try
			{
				// Stop() отписывает нотификации - подписываемся снова, один раз
				TcpPacketManager.Instance.NotificationReceived -= RouteNotification;
				TcpPacketManager.Instance.NotificationReceived += RouteNotification;
				TcpPacketManager.Instance.ConnectToServer();
				// A failure in either connecting or starting to listen surfaces as
				// CommunicationException carrying only the message.
				TcpPacketManager.Instance.Listen();
			}
			catch (TcpCommunicationException ex)
			{
				throw new CommunicationException(message: ex.Message);
			}
		}

		/// <summary>
		/// Остановить попытку подключения к серверу
		/// </summary>
		public void StopConnectionAttempt()
		{
			TcpPacketManager.Instance.StopConnectionAttempt();
		}

		/// <summary>
		/// Получить информацию из RTX.
		/// </summary>
		/// <param name="command">Команда, которая задает порядок ответа.</param>
		public CommandPacket GetInformation(CommandPacket command)
		{
			DataPacket returnedPacket = null;
			var adapter = new CommandPacketAdapter();

			// Every failure while connecting to the information port or sending is swallowed. The
			// caller then gets a packet with only the command name and no parameters, whatever
			// step failed.
			try
			{
				ConnectToInformationPort();
				var packet = adapter.TransformToDataPacket(command);
				returnedPacket = TcpPacketManager.Instance.SendInformation(packet);
			}
			catch
			{
			}

			if (returnedPacket == null)
			{
				return new CommandPacket(command.CommandName);
			}

			var returnedCommandPacket = adapter.TransformToCommandPacket(returnedPacket);

			// A server-side error answer still throws, unlike the transport failures above.
			if (returnedCommandPacket.IsException)
			{
				var message = "[DSEthernet] ";
				if (returnedCommandPacket.Parameters.Length > 0 &&
					returnedCommandPacket.Parameters[0] is string)
				{
					message += (string)returnedCommandPacket.Parameters[0];
				}

				throw new CommunicationException(message);
			}

			return returnedCommandPacket;
		}
	}
}
