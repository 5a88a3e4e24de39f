/*
 * Works with the chat server for the popup over HTTP and reflects each result in the embedded page
 * by running hostChats, hostOpenChat or hostNotifyNew scripts through EvalAsync. ApiAsync is the
 * common path: it builds the URL from _apiRoot, attaches the _cookie session, and turns
 * non-success replies into exceptions. The chat methods share _chatId as the open conversation and
 * send it back with every list refresh, so the page can mark the current chat. Failures mostly
 * become payloads with an error message instead of exceptions, and some skills open a web address
 * in the default browser.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CyreTra;

internal sealed partial class DeskPetHost : IDisposable
{
	private sealed partial class ChatPopup : Form
	{
		private sealed class SseEv
		{
			public string Kind;
			public string Text;
			public string ChatId;
		}

		private sealed class SseRun
		{
			public string Answer = "";
			public List<SseEv> Events = new List<SseEv>();
			public bool SawDone;
			public int EventCount;
		}

		/// <summary>
		/// A blank mode keeps the previous _mode; otherwise it is trimmed and lowercased first, so
		/// " Deep " is stored as "deep" before the reply is streamed.
		/// </summary>
		private async Task<string> ChatAsync(string content, string mode = "fast")
		{
			if (!string.IsNullOrWhiteSpace(mode))
			{
				_mode = mode.Trim().ToLowerInvariant();
			}
			return await ChatStreamAsync(content, null);
		}

		private async Task<string> ApiAsync(HttpMethod method, string path, object body = null)
		{
			string root = (_apiRoot() ?? "").TrimEnd('/');
			if (string.IsNullOrWhiteSpace(root))
			{
				throw new Exception("未配置服务器地址");
			}
			using HttpClient http = new HttpClient
			{
				Timeout = TimeSpan.FromSeconds(20.0)
			};
			string cookie = _cookie() ?? "";
			if (string.IsNullOrWhiteSpace(cookie))
			{
				throw new Exception("请先在泡泡AI主窗口登录");
			}
			http.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", cookie);
			using HttpRequestMessage req = new HttpRequestMessage(method, root + path);
			if (body != null)
			{
				req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
			}
			using HttpResponseMessage resp = await http.SendAsync(req);
			string raw = await resp.Content.ReadAsStringAsync();
			if (!resp.IsSuccessStatusCode)
			{
				// The message comes from the body's detail or error field when present, else the
				// status code, such as "HTTP 404".
				throw new Exception(ErrorDetail(raw) ?? ("HTTP " + (int)resp.StatusCode));
			}
			return raw;
		}

		private async Task ListChatsAsync()
		{
			try
			{
				string raw = await ApiAsync(HttpMethod.Get, "/api/chats");
				using JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
				object chats = Array.Empty<object>();
				if (doc.RootElement.TryGetProperty("chats", out JsonElement el))
				{
					// The array is rebuilt as a plain object so it can be serialized again next to
					// current.
					chats = JsonSerializer.Deserialize<object>(el.GetRawText()) ?? Array.Empty<object>();
				}
				await EvalAsync("hostChats(" + JsonSerializer.Serialize(new { chats, current = _chatId }) + ")");
			}
			catch (Exception ex)
			{
				await EvalAsync("hostChats(" + JsonSerializer.Serialize(new { chats = Array.Empty<object>(), current = _chatId, error = ex.Message }) + ")");
			}
		}

		private async Task OpenStoredChatAsync(string id)
		{
			id = (id ?? "").Trim();
			if (string.IsNullOrWhiteSpace(id))
			{
				return;
			}
			try
			{
				string raw = await ApiAsync(HttpMethod.Get, "/api/chats/" + Uri.EscapeDataString(id));
				using JsonDocument doc = JsonDocument.Parse(raw);
				// An id reported by the server wins. If chat.id is present but blank, _chatId
				// stays as it was; if it is absent, the requested id is used.
				if (doc.RootElement.TryGetProperty("chat", out JsonElement chat) && chat.TryGetProperty("id", out JsonElement idEl))
				{
					string s = idEl.GetString();
					if (!string.IsNullOrWhiteSpace(s))
					{
						_chatId = s;
					}
				}
				else
				{
					_chatId = id;
				}
				// The raw reply is placed straight into the script call as a JSON literal, then
				// the list is refreshed so the current mark follows.
				await EvalAsync("hostOpenChat(" + raw + ")");
				await ListChatsAsync();
			}
			catch (Exception ex)
			{
				// On failure the page shows an empty chat titled with the error, and _chatId is
				// left unchanged.
				await EvalAsync("hostOpenChat(" + JsonSerializer.Serialize(new { chat = new { id = id, title = ex.Message, messages = Array.Empty<object>() } }) + ")");
			}
		}

		private async Task NewStoredChatAsync()
		{
			try
			{
				string raw = await ApiAsync(HttpMethod.Post, "/api/chats", new Dictionary<string, object>());
				using JsonDocument doc = JsonDocument.Parse(raw);
				string id = null;
				// The new id is read from a top-level id first, then from chat.id; a blank result
				// leaves no current chat.
				if (doc.RootElement.TryGetProperty("id", out JsonElement idEl))
				{
					id = idEl.GetString();
				}
				if (string.IsNullOrWhiteSpace(id) && doc.RootElement.TryGetProperty("chat", out JsonElement chat) && chat.TryGetProperty("id", out JsonElement idEl2))
				{
					id = idEl2.GetString();
				}
				_chatId = (string.IsNullOrWhiteSpace(id) ? null : id);
				string j = JsonSerializer.Serialize(new { chat = new { id = _chatId ?? "", title = "新对话", messages = Array.Empty<object>() } });
				await EvalAsync("hostOpenChat(" + j + ")");
				await ListChatsAsync();
			}
			catch (Exception ex)
			{
				// Clearing _chatId here means a failed create never leaves the old chat marked as
				// open.
				_chatId = null;
				await EvalAsync("hostOpenChat(" + JsonSerializer.Serialize(new { chat = new { id = "", title = ex.Message, messages = Array.Empty<object>() } }) + ")");
			}
		}

		private async Task RenameChatAsync(string id, string title)
		{
			id = (id ?? "").Trim();
			title = (title ?? "").Trim();
			// A blank id or title sends nothing; server errors are ignored, and the list is
			// refreshed either way.
			if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title))
			{
				return;
			}
			try
			{
				await ApiAsync(HttpMethod.Post, "/api/chats/" + Uri.EscapeDataString(id) + "/meta", new Dictionary<string, object>
				{
					["title"] = title
				});
			}
			catch
			{
			}
			await ListChatsAsync();
		}

		private async Task DeleteChatAsync(string id)
		{
			id = (id ?? "").Trim();
			if (string.IsNullOrWhiteSpace(id))
			{
				return;
			}
			try
			{
				await ApiAsync(HttpMethod.Delete, "/api/chats/" + Uri.EscapeDataString(id));
				// The current chat is dropped only when the deleted id matches it exactly, and the
				// page is told to start fresh.
				if (string.Equals(_chatId, id, StringComparison.Ordinal))
				{
					_chatId = null;
					await EvalAsync("hostNotifyNew()");
				}
			}
			catch
			{
			}
			await ListChatsAsync();
		}

		private async Task OpenSkillAsync(string skill, string url, string app = "")
		{
			skill = (skill ?? "").Trim().ToLowerInvariant();
			app = (app ?? "").Trim().ToLowerInvariant();
			string target = (url ?? "").Trim();
			// These skills ignore url and open only the server root, and only when it is an
			// absolute http or https address.
			if (skill == "open-app" || skill == "shop" || skill == "buylist" || app == "shop" || app == "buylist")
			{
				string root = (_apiRoot() ?? "").TrimEnd('/');
				if (!string.IsNullOrWhiteSpace(root) && IsWebUrl(root))
				{
					try
					{
						Process.Start(new ProcessStartInfo
						{
							FileName = root,
							UseShellExecute = true
						});
					}
					catch
					{
					}
				}
				return;
			}
			// When a session exists, the fixed handoff endpoint is asked for a url, which replaces
			// target only if it is a web address. Any failure falls back to target, and skills
			// that match neither branch do nothing.
			if (skill == "make-app" || skill == "generate-app" || skill == "site")
			{
				if (string.IsNullOrWhiteSpace(target))
				{
					target = "https://apps.example/html/";
				}
				string open = target;
				try
				{
					string cookie = _cookie() ?? "";
					if (!string.IsNullOrWhiteSpace(cookie))
					{
						using HttpClient http = new HttpClient();
						http.Timeout = TimeSpan.FromSeconds(8.0);
						http.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", cookie);
						using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, "https://apps.example/html/api/handoff");
						req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
						using HttpResponseMessage resp = await http.SendAsync(req);
						if (resp.IsSuccessStatusCode)
						{
							string raw = await resp.Content.ReadAsStringAsync();
							try
							{
								using JsonDocument doc = JsonDocument.Parse(raw);
								if (doc.RootElement.TryGetProperty("url", out JsonElement u))
								{
									string s = u.GetString();
									if (!string.IsNullOrWhiteSpace(s) && IsWebUrl(s))
									{
										open = s;
									}
								}
							}
							catch
							{
							}
						}
					}
				}
				catch
				{
				}
				if (!IsWebUrl(open))
				{
					return;
				}
				try
				{
					Process.Start(new ProcessStartInfo
					{
						FileName = open,
						UseShellExecute = true
					});
				}
				catch
				{
				}
			}
		}

		private static string ErrorDetail(string raw)
		{
			try
			{
				using JsonDocument doc = JsonDocument.Parse(raw);
				// detail is checked before error. Bodies that are not JSON, and fields that are
				// not strings, give null through the caught exception.
				if (doc.RootElement.TryGetProperty("detail", out var detail))
				{
					return detail.GetString();
				}
				if (doc.RootElement.TryGetProperty("error", out var error))
				{
					return error.GetString();
				}
			}
			catch
			{
			}
			return null;
		}

		private static bool IsWebUrl(string s)
		{
			// Relative text such as "example.com" fails the absolute parse and returns false.
			return Uri.TryCreate(s, UriKind.Absolute, out Uri u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Each disposal has its own guard so a failure in one still lets the other run and
				// base.Dispose follow.
				try
				{
					_focusOnce?.Stop();
					_focusOnce?.Dispose();
				}
				catch
				{
				}
				try
				{
					_web.Dispose();
				}
				catch
				{
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The fields run left, right, top, bottom; a struct is laid out sequentially by default,
		/// so native code reads them in this order.
		/// </summary>
		private struct DwmMargins
		{
			public int cxLeftWidth;
			public int cxRightWidth;
			public int cyTopHeight;
			public int cyBottomHeight;
		}
	}
}
