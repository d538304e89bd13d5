/*
 * Declares the operations the setup code uses to manage the background service, along with the
 * fixed service name, display name and description text.
 */
using System;

namespace Quavito.PcAuth {
  interface IServiceManager {
    bool Exists();
    string State();
    int Pid();
    void Stop(int waitMs);
    bool CreateOrUpdate(string binPath);
    void Start(int waitMs);
    void Delete();
  }

  static class ServiceText {
    public const string Name = "QuavitoPcAuth";
    public const string DisplayName = "なんツク PC認証";
    public const string Description = "なんツクのChrome拡張が、このPCを確かめるための係です（このPCの中だけで動き、ネットにはつながりません）。";
  }
}
