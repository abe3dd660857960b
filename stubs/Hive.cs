// A stand-in for the Umbraco 5 host's data layer (Umbraco.Hive): content and members in memory, files on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Framework;
using Umbraco.Framework.Persistence.Model;
using Umbraco.Framework.Persistence.Model.Associations;
using Umbraco.Hive.ProviderGrouping;
using Umbraco.Hive.RepositoryTypes;
using File = Umbraco.Framework.Persistence.Model.IO.File;

namespace Umbraco.Hive
{
    public interface IHiveManager
    {
        IGroupUnit<T> OpenReader<T>(Uri uri = null);
        GroupUnitFactory<T> GetWriter<T>(Uri uri);
    }

    /// <summary>Pages and media in one store, members in another, files below <c>fileRoot</c>.</summary>
    public class HiveManager : IHiveManager
    {
        private readonly string _fileRoot;
        private readonly List<Relation> _relations = new List<Relation>();

        public HiveManager(string fileRoot)
        {
            _fileRoot = fileRoot;
            Content = new EntityStore();
            Security = new EntityStore();
        }

        public EntityStore Content { get; private set; }
        public EntityStore Security { get; private set; }

        public IGroupUnit<T> OpenReader<T>(Uri uri = null) { return GetWriter<T>(uri).Create(); }

        public GroupUnitFactory<T> GetWriter<T>(Uri uri)
        {
            if (typeof(T) == typeof(IFileStore))
                return new GroupUnitFactory<T>(() => (T)(object)new FileStore(_fileRoot, _relations));
            var store = typeof(T) == typeof(ISecurityStore) ? Security : Content;
            return new GroupUnitFactory<T>(() => (T)(object)store);
        }
    }

    public static class RepositoryExtensions
    {
        public static T Get<T>(this IFileStore repositories, HiveId id) where T : File { return repositories.Get(id) as T; }
    }
}

namespace Umbraco.Hive.ProviderGrouping
{
    public interface IGroupUnit<out T> : IDisposable
    {
        T Repositories { get; }
        void Complete();
    }

    public class GroupUnitFactory<T>
    {
        private readonly Func<T> _open;
        public GroupUnitFactory(Func<T> open) { _open = open; }
        public IGroupUnit<T> Create() { return new GroupUnit(_open()); }

        private class GroupUnit : IGroupUnit<T>
        {
            public GroupUnit(T repositories) { Repositories = repositories; }
            public T Repositories { get; private set; }

            /// <summary>Writes what the unit's file store holds back; the in-memory stores write at once.</summary>
            public void Complete()
            {
                var files = Repositories as FileStore;
                if (files != null)
                    files.Complete();
            }

            public void Dispose() { }
        }
    }
}

namespace Umbraco.Hive.RepositoryTypes
{
    public interface IContentStore
    {
        IEnumerable<TypedEntity> OfRevisionType(string status);
    }

    public interface ISecurityStore
    {
        IEnumerable<TypedEntity> OfRevisionType(string status);
    }

    public interface IFileStore
    {
        File Get(HiveId id);
        void AddOrUpdate(File file);
        void AddRelation(TypedEntity source, TypedEntity destination, string relationType, int ordinal, params RelationMetaDatum[] metaData);
        IEnumerable<Relation> GetLazyChildRelations(HiveId sourceId, string relationType);
    }

    public class EntityStore : IContentStore, ISecurityStore
    {
        private readonly List<KeyValuePair<string, TypedEntity>> _revisions = new List<KeyValuePair<string, TypedEntity>>();

        public void Add(TypedEntity entity, string status) { _revisions.Add(new KeyValuePair<string, TypedEntity>(status, entity)); }

        public IEnumerable<TypedEntity> OfRevisionType(string status)
        {
            return _revisions.Where(x => x.Key == status).Select(x => x.Value);
        }
    }

    /// <summary>Files on disk below a root folder, ids "storage://file-uploader/folder\name", public URLs "~/Media/folder/name".
    /// Bytes and relations are written by Complete(); one relation per source, destination and type.</summary>
    public class FileStore : IFileStore
    {
        private readonly string _root;
        private readonly List<Relation> _relations;
        private readonly List<Action> _pending = new List<Action>();

        public FileStore(string root, List<Relation> relations)
        {
            _root = root;
            _relations = relations;
        }

        public File Get(HiveId id)
        {
            var file = Describe(new File(), id.Value.Replace('\\', '/'));
            return System.IO.File.Exists(Path.Combine(_root, file.RootedPath)) ? file : null;
        }

        public void AddOrUpdate(File file)
        {
            Describe(file, file.RootedPath);
            var bytes = file.ContentBytes;
            var path = Path.Combine(_root, file.RootedPath);
            _pending.Add(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                System.IO.File.WriteAllBytes(path, bytes);
            });
        }

        public void AddRelation(TypedEntity source, TypedEntity destination, string relationType, int ordinal, params RelationMetaDatum[] metaData)
        {
            var relation = new Relation { Source = source, Destination = destination, Type = relationType, MetaData = metaData };
            _pending.Add(() =>
            {
                lock (_relations)
                {
                    _relations.RemoveAll(x => x.Source.Id == source.Id && x.Destination.Id == destination.Id && x.Type == relationType);
                    _relations.Add(relation);
                }
            });
        }

        public IEnumerable<Relation> GetLazyChildRelations(HiveId sourceId, string relationType)
        {
            lock (_relations)
                return _relations.Where(x => x.Source.Id == sourceId && x.Type == relationType).ToList();
        }

        public void Complete()
        {
            _pending.ForEach(x => x());
            _pending.Clear();
        }

        private static File Describe(File file, string rootedPath)
        {
            file.RootedPath = rootedPath;
            file.Name = Path.GetFileName(rootedPath);
            file.Id = new HiveId("storage://file-uploader/" + rootedPath.Replace('/', '\\'));
            file.PublicUrl = "~/Media/" + rootedPath;
            return file;
        }
    }
}
