/*
 * Domain models implementing this return a T from Save.
 */
namespace CalneRen.DomainModels.Interfaces
{
    public interface IDomainModel<T>
    {
        T Save();
    }
}
