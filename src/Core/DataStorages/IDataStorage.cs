namespace Obrevik.DataServer.Core.DataStorages
{
    public interface IDataStorage
    {
        /// <summary>
        /// Gives the loaded data of the index, loading it when it is not kept or is out of date.
        /// </summary>
        Task<IndexData> GetOrAddAsync(string indexName);

        void Remove(string indexName);
    }
}
