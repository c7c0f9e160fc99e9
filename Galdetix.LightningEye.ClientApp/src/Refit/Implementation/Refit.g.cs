#nullable disable warnings
#pragma warning disable 1591

namespace Refit.Implementation
{
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.Reflection.Obfuscation(Exclude=true)]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::ClientAppRefitInternalGenerated.Preserve]
    internal static class Generated
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        [global::System.Diagnostics.CodeAnalysis.DynamicDependency(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All, typeof(Generated))]
        public static void Initialize()
        {
        }

        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::ClientAppRefitInternalGenerated.Preserve]
        private class GaldetixLightningEyeClientAppServicesILightningEyeApi : global::Galdetix.LightningEye.ClientApp.Services.ILightningEyeApi
        {
            /// <inheritdoc />
            public global::System.Net.Http.HttpClient Client { get; }
            readonly IRequestBuilder requestBuilder;
            public GaldetixLightningEyeClientAppServicesILightningEyeApi(global::System.Net.Http.HttpClient client, IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            static readonly global::System.Type[] ______typeParameters = new global::System.Type[] { typeof(global::Galdetix.LightningEye.Shared.Models.LoginRequest) };

            public async global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.LoginResponse> LoginAsync(global::Galdetix.LightningEye.Shared.Models.LoginRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("LoginAsync", ______typeParameters);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.LoginResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters0 = new global::System.Type[] { typeof(global::Galdetix.LightningEye.Shared.Models.RefreshTokenRequest) };

            public async global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.LoginResponse> RefreshTokenAsync(global::Galdetix.LightningEye.Shared.Models.RefreshTokenRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("RefreshTokenAsync", ______typeParameters0);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.LoginResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters1 = new global::System.Type[] { typeof(global::Galdetix.LightningEye.Shared.Models.RefreshTokenRequest) };

            public async global::System.Threading.Tasks.Task LogoutAsync(global::Galdetix.LightningEye.Shared.Models.RefreshTokenRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("LogoutAsync", ______typeParameters1);
                try
                {
                        await ((global::System.Threading.Tasks.Task)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters2 = new global::System.Type[] { typeof(string), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(global::System.Nullable<int>) };

            public async global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.MainData> GetMainDataAsync(string sensorId, global::System.Nullable<global::System.DateTimeOffset> from, global::System.Nullable<global::System.DateTimeOffset> to, global::System.Nullable<int> windowMinutes)
            {
                var ______arguments = new object[] { sensorId, from, to, windowMinutes };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetMainDataAsync", ______typeParameters2);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.MainData>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<global::Galdetix.LightningEye.Shared.Models.AppUser>> GetUsersAsync()
            {
                var ______arguments = new object[] { };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetUsersAsync", global::System.Array.Empty<global::System.Type>());
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<global::Galdetix.LightningEye.Shared.Models.AppUser>>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters3 = new global::System.Type[] { typeof(global::Galdetix.LightningEye.Shared.Models.CreateUserRequest) };

            public async global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.AppUser> CreateUserAsync(global::Galdetix.LightningEye.Shared.Models.CreateUserRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("CreateUserAsync", ______typeParameters3);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.AppUser>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters4 = new global::System.Type[] { typeof(string), typeof(global::Galdetix.LightningEye.Shared.Models.UpdateUserRequest) };

            public async global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.AppUser> UpdateUserAsync(string userId, global::Galdetix.LightningEye.Shared.Models.UpdateUserRequest request)
            {
                var ______arguments = new object[] { userId, request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("UpdateUserAsync", ______typeParameters4);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.AppUser>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters5 = new global::System.Type[] { typeof(string) };

            public async global::System.Threading.Tasks.Task DeleteUserAsync(string userId)
            {
                var ______arguments = new object[] { userId };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("DeleteUserAsync", ______typeParameters5);
                try
                {
                        await ((global::System.Threading.Tasks.Task)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters6 = new global::System.Type[] { typeof(string), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(bool) };

            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<string>> ExportDataAsync(string sensorId, global::System.Nullable<global::System.DateTimeOffset> from, global::System.Nullable<global::System.DateTimeOffset> to, bool excludeNonFlashData)
            {
                var ______arguments = new object[] { sensorId, from, to, excludeNonFlashData };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("ExportDataAsync", ______typeParameters6);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<string>>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters7 = new global::System.Type[] { typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(global::System.Nullable<global::System.DateTimeOffset>) };

            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<global::Galdetix.LightningEye.Shared.Models.Notification>> GetNotificationsHistory(global::System.Nullable<global::System.DateTimeOffset> from, global::System.Nullable<global::System.DateTimeOffset> to)
            {
                var ______arguments = new object[] { from, to };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetNotificationsHistory", ______typeParameters7);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<global::Galdetix.LightningEye.Shared.Models.Notification>>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters8 = new global::System.Type[] { typeof(global::Galdetix.LightningEye.Shared.Models.LoginRequest) };

            async global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.LoginResponse> global::Galdetix.LightningEye.ClientApp.Services.ILightningEyeApi.LoginAsync(global::Galdetix.LightningEye.Shared.Models.LoginRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("LoginAsync", ______typeParameters8);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.LoginResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters9 = new global::System.Type[] { typeof(global::Galdetix.LightningEye.Shared.Models.RefreshTokenRequest) };

            async global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.LoginResponse> global::Galdetix.LightningEye.ClientApp.Services.ILightningEyeApi.RefreshTokenAsync(global::Galdetix.LightningEye.Shared.Models.RefreshTokenRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("RefreshTokenAsync", ______typeParameters9);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.LoginResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters10 = new global::System.Type[] { typeof(global::Galdetix.LightningEye.Shared.Models.RefreshTokenRequest) };

            async global::System.Threading.Tasks.Task global::Galdetix.LightningEye.ClientApp.Services.ILightningEyeApi.LogoutAsync(global::Galdetix.LightningEye.Shared.Models.RefreshTokenRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("LogoutAsync", ______typeParameters10);
                try
                {
                        await ((global::System.Threading.Tasks.Task)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters11 = new global::System.Type[] { typeof(string), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(global::System.Nullable<int>) };

            async global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.MainData> global::Galdetix.LightningEye.ClientApp.Services.ILightningEyeApi.GetMainDataAsync(string sensorId, global::System.Nullable<global::System.DateTimeOffset> from, global::System.Nullable<global::System.DateTimeOffset> to, global::System.Nullable<int> windowMinutes)
            {
                var ______arguments = new object[] { sensorId, from, to, windowMinutes };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetMainDataAsync", ______typeParameters11);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.MainData>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<global::Galdetix.LightningEye.Shared.Models.AppUser>> global::Galdetix.LightningEye.ClientApp.Services.ILightningEyeApi.GetUsersAsync()
            {
                var ______arguments = new object[] { };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetUsersAsync", global::System.Array.Empty<global::System.Type>());
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<global::Galdetix.LightningEye.Shared.Models.AppUser>>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters12 = new global::System.Type[] { typeof(global::Galdetix.LightningEye.Shared.Models.CreateUserRequest) };

            async global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.AppUser> global::Galdetix.LightningEye.ClientApp.Services.ILightningEyeApi.CreateUserAsync(global::Galdetix.LightningEye.Shared.Models.CreateUserRequest request)
            {
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("CreateUserAsync", ______typeParameters12);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.AppUser>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters13 = new global::System.Type[] { typeof(string), typeof(global::Galdetix.LightningEye.Shared.Models.UpdateUserRequest) };

            async global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.AppUser> global::Galdetix.LightningEye.ClientApp.Services.ILightningEyeApi.UpdateUserAsync(string userId, global::Galdetix.LightningEye.Shared.Models.UpdateUserRequest request)
            {
                var ______arguments = new object[] { userId, request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("UpdateUserAsync", ______typeParameters13);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::Galdetix.LightningEye.Shared.Models.AppUser>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters14 = new global::System.Type[] { typeof(string) };

            async global::System.Threading.Tasks.Task global::Galdetix.LightningEye.ClientApp.Services.ILightningEyeApi.DeleteUserAsync(string userId)
            {
                var ______arguments = new object[] { userId };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("DeleteUserAsync", ______typeParameters14);
                try
                {
                        await ((global::System.Threading.Tasks.Task)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters15 = new global::System.Type[] { typeof(string), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(bool) };

            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<string>> global::Galdetix.LightningEye.ClientApp.Services.ILightningEyeApi.ExportDataAsync(string sensorId, global::System.Nullable<global::System.DateTimeOffset> from, global::System.Nullable<global::System.DateTimeOffset> to, bool excludeNonFlashData)
            {
                var ______arguments = new object[] { sensorId, from, to, excludeNonFlashData };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("ExportDataAsync", ______typeParameters15);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<string>>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }

            static readonly global::System.Type[] ______typeParameters16 = new global::System.Type[] { typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(global::System.Nullable<global::System.DateTimeOffset>) };

            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<global::Galdetix.LightningEye.Shared.Models.Notification>> global::Galdetix.LightningEye.ClientApp.Services.ILightningEyeApi.GetNotificationsHistory(global::System.Nullable<global::System.DateTimeOffset> from, global::System.Nullable<global::System.DateTimeOffset> to)
            {
                var ______arguments = new object[] { from, to };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetNotificationsHistory", ______typeParameters16);
                try
                {
                    return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IEnumerable<global::Galdetix.LightningEye.Shared.Models.Notification>>)______func(Client, ______arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
#pragma warning restore 1591
#nullable restore
